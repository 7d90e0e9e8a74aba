using FormaRhinoCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace FormaRhino
{
    public class LayerItem : NotifierBase
    {

        public bool HasItems => this.Items.Count > 0;

        /// <summary>
        /// Name of this layer.
        /// </summary>
        private string name;

        public string Name
        {
            get => this.name;
            set => this.SetNotify(ref name, value, nameof(this.Name));
        }

        private bool isChecked = false;

        /// <summary>
        /// Whether this layer is checked.
        /// </summary>
        public bool? IsChecked { 
            // A leaf reports its stored flag; a parent derives its state from its children, so its
            // own field is ignored once it has items. Example: children true, false gives null;
            // children true, true gives true; no children gives the field.
            get 
            {
                if (!this.HasItems)
                    return this.isChecked;

                bool allChecked = true;
                bool allUnchecked = true;

                foreach (LayerItem child in Items)
                {
                    bool? childState = child.IsChecked;
                    // A null child counts as neither all checked nor all unchecked, so one
                    // indeterminate grandchild makes every ancestor indeterminate.
                    if (childState != false)
                        allUnchecked = false;
                    if (childState != true)
                        allChecked = false;
                }

                if (allChecked)
                    return true;
                if (allUnchecked)
                    return false;
                return null; // Indeterminate state
            }
            set 
            {
                if (!this.HasItems)
                {
                    // Leaves store only true or false; assigning null unchecks a leaf.
                    isChecked = value.GetValueOrDefault();
                    this.NotifyPropertyChanged(nameof(this.IsChecked));
                }  
                else
                {
                    // Null on a parent leaves children untouched but still raises the change so
                    // the binding re-reads the derived state.
                    if (value.HasValue)
                    {
                        bool c = value.Value;

                        foreach (LayerItem item in Items)
                        {
                            // Each child raises its own change, which bubbles up through
                            // Item_PropertyChanged, so the parent notifies once per child plus
                            // once below.
                            item.IsChecked = c;
                        }
                    }

                    this.NotifyPropertyChanged(nameof(this.IsChecked)); 
                }   
            } 
        }

        private UxItem category = new UxItem(DisplayType.Generic);

        public UxItem Category 
        {
            get => this.category;
            set => this.SetNotify(ref category, value, nameof(this.Category));
        }

        /// <summary>
        /// Whether this layer's settings are open.
        /// </summary>
        private bool openCategories;

        public bool OpenCategories
        {
            get => this.openCategories;
            set => this.SetNotify(ref openCategories, value, nameof(this.OpenCategories));
        }

        /// <summary>
        /// Per-layer override of the global selection scope. Defaults to <see
        /// cref="LayerSelectionMode.InheritGlobal"/>.
        /// </summary>
        private LayerSelectionMode selectionMode = LayerSelectionMode.InheritGlobal;

        public LayerSelectionMode SelectionMode
        {
            get => this.selectionMode;
            set
            {
                if (this.SetNotify(ref selectionMode, value, nameof(this.SelectionMode)))
                {
                    // The collapsed gear icon flips between "no customization" and "has a customization".
                    this.NotifyPropertyChanged(nameof(this.HasSelectionOverride));
                }
            }
        }

        /// <summary>
        /// Whether this layer's per-layer selection settings are open.
        /// </summary>
        private bool openSelectionMode;

        public bool OpenSelectionMode
        {
            get => this.openSelectionMode;
            set => this.SetNotify(ref openSelectionMode, value, nameof(this.OpenSelectionMode));
        }

        /// <summary>
        /// True when this layer overrides the global selection scope.
        /// </summary>
        public bool HasSelectionOverride => this.SelectionMode != LayerSelectionMode.InheritGlobal;

        /// <summary>
        /// True when this layer's own geometry should be exported. Unchecked
        /// layers never contribute; otherwise the per-layer <see
        /// cref="LayerSelectionMode"/> decides.
        /// </summary>
        private bool OwnGeometrySelected
        {
            get
            {
                // Indeterminate counts as checked here; only a fully unchecked layer is excluded.
                if (this.IsChecked == false)
                    return false;
                switch (this.SelectionMode)
                {
                    case LayerSelectionMode.ThisLayerOnly:
                        return true;
                    case LayerSelectionMode.NestedOnly:
                        return false;
                    default:
                        // InheritGlobal and any other value export the layer's own geometry.
                        return true;
                }
            }
        }

        /// <summary>
        /// True when aggregation should descend into this layer's children, taking the
        /// per-layer <see cref="LayerSelectionMode"/> override into account.
        /// </summary>
        private bool ChildrenSelected
        {
            get
            {
                if (this.IsChecked == false)
                    return false;
                switch (this.SelectionMode)
                {
                    case LayerSelectionMode.ThisLayerOnly:
                        return false;
                    case LayerSelectionMode.NestedOnly:
                        return true;
                    default:
                        // InheritGlobal descends like NestedOnly; only ThisLayerOnly stops the
                        // walk.
                        return true;
                }
            }
        }

        /// <summary>
        /// True when the aggregation walk should descend into a child subtree. A
        /// child carrying its own override is descended into regardless of the
        /// parent's <see cref="ChildrenSelected"/>.
        /// </summary>
        private bool ShouldDescendInto(LayerItem child) => this.ChildrenSelected || child.HasSelectionOverride;

        /// <summary>
        /// Mirrors the walk in GetSelectedCount and GetAllSelectedLayers; keep the three rules in
        /// step or the count and the collected list disagree with this flag.
        /// </summary>
        public bool ContributesGeometry =>
            this.OwnGeometrySelected ||
            this.Items.Any(child => this.ShouldDescendInto(child) && child.ContributesGeometry);

        public bool UiSelected { get; set; } = false;
        public bool ChildChanged { get; }

        [JsonProperty]
        public Guid UniqueId { get; private set; }

        public ObservableCollection<LayerItem> Items { get; } = [];

        [JsonConstructor]
        public LayerItem()
        {
            // The handler must be attached before any child is added, or added children would not
            // forward IsChecked changes to this parent.
            this.Items.CollectionChanged += Items_CollectionChanged;
        }

        public LayerItem(Rhino.DocObjects.Layer l)
        {
            this.Items.CollectionChanged += Items_CollectionChanged;

            this.Name = l.Name;
            this.UniqueId = l.Id;

            // GetChildren is called twice; the null check guards layers with no sublayers.
            if (l.GetChildren() != null)
            {
                foreach (LayerItem item in l.GetChildren().Select(lc => new LayerItem(lc)))
                {
                    this.Items.Add(item);
                }
            }     
        }

        /// <summary>
        /// Subscribing on add and unsubscribing on remove keeps removed children from raising
        /// changes on a former parent.
        /// </summary>
        private void Items_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (LayerItem item in e.NewItems)
                {
                    item.PropertyChanged += Item_PropertyChanged;
                }
            }

            if (e.OldItems != null)
            {
                foreach (LayerItem item in e.OldItems)
                {
                    item.PropertyChanged -= Item_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// Collapses every open category / selection-popup panel on every layer
        /// except the one identified by <paramref name="pressed"/>. On the pressed
        /// layer only the popup other than the pressed one is closed (the
        /// selection-mode popup when the category button was pressed, the category
        /// popup otherwise).
        /// </summary>
        internal static void CloseSiblingPopups(IEnumerable<LayerItem> allLayers, LayerItem pressed, Action<bool> setListening, bool pressedCategory)
        {
            // Listening is switched off while popups close so the resulting change notifications
            // are not acted on; it is always switched back on afterward, but an exception in a
            // setter would skip that.
            setListening(false);
            foreach (LayerItem layer in allLayers)
            {
                if (layer == pressed)
                {
                    if (pressedCategory)
                        pressed.OpenSelectionMode = false;
                    else
                        pressed.OpenCategories = false;
                }
                else
                {
                    layer.OpenCategories = false;
                    layer.OpenSelectionMode = false;
                }
            }
            setListening(true);
        }

        private void Item_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Re-raising the same name lets a change deep in the tree reach the root, since each
            // ancestor forwards it in turn.
            if (e.PropertyName == nameof(this.IsChecked))
                NotifyPropertyChanged(nameof(this.IsChecked));
            if (e.PropertyName == nameof(this.SelectionMode))
                NotifyPropertyChanged(nameof(this.SelectionMode));
        }

        /// <summary>
        /// Example: a checked parent with ThisLayerOnly and two checked children gives 1; with
        /// InheritGlobal it gives 3.
        /// </summary>
        public int GetSelectedCount()
        {
            // Recursively compute how many layers in this hierarchy end up
            // contributing geometry, following the OwnGeometrySelected /
            // ShouldDescendInto rules.
            return (this.OwnGeometrySelected ? 1 : 0)
                + this.Items
                    .Where(ShouldDescendInto)
                    .Sum(i => i.GetSelectedCount());
        }

        /// <summary>
        /// Recursively collects every layer in the hierarchy that gets exported.
        /// A layer adds itself when <see cref="OwnGeometrySelected"/> is true, and
        /// the walk descends into each child for which <see cref="ShouldDescendInto"/>
        /// holds.
        /// </summary>
        /// <param name="inheritedCategory">
        /// Category assigned to this layer when given; it is passed down to the
        /// children, which otherwise pass on their own <see cref="Category"/>.
        /// </param>
        public List<LayerItem> GetAllSelectedLayers(UxItem? inheritedCategory = null)
        {
            if (inheritedCategory != null)
            {
                // This overwrites the layer's stored Category, so the call mutates the tree, not
                // just reads it.
                this.Category = inheritedCategory;
            }

            List<LayerItem> result = [];

            if (this.OwnGeometrySelected)
                result.Add(this);

            foreach (LayerItem child in Items)
            {
                if (!this.ShouldDescendInto(child))
                    continue;

                // Once a category is inherited it wins for the whole subtree; otherwise each child
                // starts its own subtree with its own Category.
                result.AddRange(child.GetAllSelectedLayers(inheritedCategory ?? child.Category));
            }

            return result;
        }

        internal void Match(Dictionary<Guid, LayerItem> existingLayers)
        {
            // Layers with no saved counterpart keep their defaults.
            if (!existingLayers.TryGetValue(this.UniqueId, out LayerItem? existing))
                return;

            // Assigning to a parent pushes the saved state down to its children, so matching a
            // parent after its children can overwrite their restored values.
            IsChecked = existing.IsChecked;
            SelectionMode = existing.SelectionMode;

            // A saved category with no display is replaced by a fresh generic one rather than
            // kept.
            if (existing.Category.Display == DisplayType.None)
                this.Category = new UxItem(DisplayType.Generic);
            else
                this.Category = existing.Category;
        }
    }
}
