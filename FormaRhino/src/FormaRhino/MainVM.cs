/*
 * Holds the Forma panel's view state as a lazily created singleton: the project URL and proposal
 * list, the Rhino layer tree chosen for upload, the fetched Forma categories and a list of
 * notifications. The user actions FetchFromForma, PushGeometry and RefreshProposals do their
 * network work on a thread-pool task. They hand results back through delegates that post onto the
 * dispatcher captured at construction. Model events (document closing, layer or content changes,
 * site block moves) feed back into the same state, and change notifications keep derived flags
 * such as CanRunTask and HasSelectedLayers current. Restore rebuilds the opted-in JSON properties
 * from saved text with proposal refreshing suppressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Rhino;
using Rhino.PlugIns;
using Newtonsoft.Json;
using Forma;
using Proposal = Forma.Proposal;
using Site = Forma.Site;
using SharpGLTF.Validation;
using Sentry;
using System.Collections.Specialized;
using FormaTypes;
using System.Reflection;
using System.Runtime.InteropServices;
using FormaRhinoCore;
using System.Diagnostics;
using System.Windows.Threading;

namespace FormaRhino
{
    /// <summary>
    /// Opt-in serialization means only members marked JsonProperty (Url, ProjectName, Layers,
    /// Functions, Proposals, SelectedProposal) are written or read by Restore.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MainVM : NotifierBase
    {
        /// <summary>
        /// The singleton is built on first access to Instance, and that thread's dispatcher becomes
        /// LocalThread, so the first access should happen on the UI thread.
        /// </summary>
        private static readonly Lazy<MainVM> lazy =
            new Lazy<MainVM>(() => new MainVM(new MainModel()));
        public static MainVM Instance { get { return lazy.Value; } }

        public ObservableCollection<FormaNotification> Notifications { get; } = new ObservableCollection<FormaNotification>();

        public bool UserLoggedIn { get => userLoggedIn; set => SetNotify(ref userLoggedIn, value); }
        public string UserId { get => userId; set => SetNotify(ref userId, value); }

        [JsonProperty]
        public string Url { get => url; set 
            { 
                url = value;
                // Project is filled through the out parameter, so it is replaced on every
                // assignment whether or not parsing succeeds.
                if (Utils.ReadSmUrl(url, out Project))
                {
                    if (ShouldUpdateProposals)
                    {
                        RefreshProposals();
                        Model.UpdateLayers(this);
                    }
                }
                else
                {
                    Proposals.Clear();
                    SelectedProposal = null;
                    ProjectName = null;
                }
                NotifyPropertyChanged(nameof(Url));
                // A new URL means Forma data must be fetched again, while nothing new is pending
                // for push yet.
                SyncButtonHighlighted = true;
                PushButtonHighlighted = false;
                Model.ClearBackgroundPreview(true);
            } }

        [JsonProperty]
        public string ProjectName { get => projectName; set { SetNotify(ref projectName, value); NotifyPropertyChanged(nameof(HasProjectName)); } }
        public bool HasProjectName => !string.IsNullOrEmpty(ProjectName);

        [JsonProperty] public ObservableCollection<LayerItem> Layers { get; } = new ObservableCollection<LayerItem>();

        /// <summary>
        /// Builds the label from the selected count summed over the top-level layers, e.g. 0 gives
        /// "Select All Layers:", 1 gives "1 layer selected" and 3 gives "3 layers selected".
        /// </summary>
        public string LayersCount
        {
            get
            {
                int count = Layers.Sum(l => l.GetSelectedCount());
                if (count == 0)
                    return "Select All Layers:";
                string s = count > 1 ? "s" : "";
                return $"{count} layer{s} selected";
            }
        }
        /// <summary>
        /// Three-state summary for a select-all checkbox: true when every top-level layer
        /// contributes geometry, false when none does, null when mixed. An empty list returns true,
        /// because nothing clears the all flag.
        /// </summary>
        public bool? AllNoneLayers
        {
            get
            {
                bool all = true;
                bool none = true;
                foreach (LayerItem item in Layers)
                {
                    if (item.ContributesGeometry)
                        none = false;
                    else
                        all = false;
                }
                if (all)
                    return true;
                else if (none)
                    return false;
                else
                    return null;
            }
            // Expects a non-null value, since value.Value is read directly. It writes IsChecked on
            // every top-level layer. Each write raises Layer_PropertyChanged, which copies the
            // state to the other UI-selected layers and recomputes the selection.
            set
            {
                bool v = value.Value;
                foreach (LayerItem layer in Layers)
                    layer.IsChecked = v;
                NotifyPropertyChanged(nameof(AllNoneLayers));
                NotifyPropertyChanged(nameof(HasSelectedLayers));
            }
        }

        /// <summary>
        /// True for both the all and the mixed case, and also when there are no layers, because
        /// AllNoneLayers then reports true.
        /// </summary>
        public bool HasSelectedLayers => AllNoneLayers != false;

        [JsonProperty] public ObservableCollection<UxItem> Functions { get; } = new ObservableCollection<UxItem>();
        [JsonProperty] public ObservableCollection<UxItem> Proposals { get; } = new ObservableCollection<UxItem>();
        public ObservableCollection<CategoryMeshData> AllMeshData { get; } = new ObservableCollection<CategoryMeshData>();
        /// <summary>
        /// Fixed set of display categories offered in the panel, one per DisplayType listed.
        /// </summary>
        public List<UxItem> Categories { get; } = new List<UxItem>
        {
            new UxItem(DisplayType.Constraints),
            new UxItem(DisplayType.Generic),
            new UxItem(DisplayType.Vegetation),
        };
        public List<LayerSelectionMode> SelectionModes { get; } = new List<LayerSelectionMode> { LayerSelectionMode.ThisLayerOnly, LayerSelectionMode.NestedOnly, LayerSelectionMode.Clear };

        /// <summary>
        /// Stores the choice on the current project by id and refreshes the flags that depend on
        /// having a proposal. A proposal change also means the site must be fetched again.
        /// </summary>
        [JsonProperty]
        public UxItem SelectedProposal { get => selectedProposal; set 
            { 
                SetNotify(ref selectedProposal, value);
                Project?.SetProposalId(selectedProposal?.Id);
                NotifyPropertyChanged(nameof(EnableSubInterface));
                NotifyPropertyChanged(nameof(CanRunTask));
                SyncButtonHighlighted = true;
            } 
        }

        /// <summary>
        /// Fetch and push are allowed only when no task runs, a proposal is selected and no
        /// mandatory update is pending.
        /// </summary>
        public bool CanRunTask => !TaskIsRunning && EnableSubInterface;
        public bool TaskIsRunning { get => taskIsRunning; set
            {
                SetNotify(ref taskIsRunning, value);
                NotifyPropertyChanged(nameof(CanRunTask));
            }
        }

        public string Version
        {
            get
            {
                string v = version.ToString();
                return v.Substring(0, v.LastIndexOf('.'));
            }
        }

        public string NewVersion { get => newVersion; set { SetNotify(ref newVersion, value); } }

        public bool HasUpdates { get => hasUpdates; set { SetNotify(ref hasUpdates, value); } }

        /// <summary>
        /// A mandatory update disables both the whole panel and the proposal-dependent controls.
        /// </summary>
        public bool EnableMainInterface => !HasMandatoryUpdate;
        public bool EnableSubInterface => SelectedProposal != null && !HasMandatoryUpdate;

        public bool HasMandatoryUpdate { get => hasMandatoryUpdate; set 
            { 
                SetNotify(ref hasMandatoryUpdate, value);
                NotifyPropertyChanged(nameof(EnableMainInterface));
                NotifyPropertyChanged(nameof(EnableSubInterface));
            } 
        }

        public GeneralSettings Settings { get; } = new GeneralSettings();
        public bool SyncButtonHighlighted { get => syncButtonHighlighted; set { SetNotify(ref syncButtonHighlighted, value); } }
        public bool PushButtonHighlighted { get => pushButtonHighlighted; set { SetNotify(ref pushButtonHighlighted, value); } }

        private bool userLoggedIn = false;
        private string userId = null;

        /// <summary>
        /// Restore turns this off while JSON populates Url, so the Url setter does not start a
        /// network refresh in the middle of deserialization.
        /// </summary>
        internal bool ShouldUpdateProposals = true;
        private string url = "";
        private string projectName;
        private UxItem selectedProposal;

        public MainModel Model { get; }

        private bool taskIsRunning;
        private bool syncButtonHighlighted = true;
        private bool pushButtonHighlighted = true;
        private string newVersion = "";

        /// <summary>
        /// UniqueIds of the layers that a push would send, recomputed by SelectedLayersChanged and
        /// checked when Rhino content changes.
        /// </summary>
        HashSet<Guid> SelectedLayers = new HashSet<Guid>();
        /// <summary>
        /// Guard against re-entry: while false, Layer_PropertyChanged ignores changes that it or
        /// the popup closer is making to other layers.
        /// </summary>
        private bool listenToEvents = true;

        internal System.Version version;
        private bool hasUpdates = false;
        private bool hasMandatoryUpdate = false;
        internal ProjectData Project;
        /// <summary>
        /// Dispatcher of the thread that built the instance; every UI-bound update from background
        /// tasks is posted here.
        /// </summary>
        private readonly Dispatcher LocalThread;

        /// <summary>
        /// These delegates are the only path by which background tasks change bound collections;
        /// each one marshals its work to LocalThread with BeginInvoke.
        /// </summary>
        private readonly Action<List<UxItem>> UpdateProposals;
        private readonly Action<List<CategoryMeshData>> UpdateMeshData;
        public readonly Action<string, string> AddNotification;
        public readonly Action<string, int?> AddErrorNotification;
        public readonly Action<string> RemoveNotification;

        public bool HasNotifications => Notifications.Any(n => n.IsVisible);

        internal string LastShownNotificationId = null;

        /// <summary>
        /// Win32 imports used by CheckIfWindowIsActive to learn which window currently has focus.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr ProcessId);

        /// <summary>
        /// A single static timer drives the staggered hiding of notifications. It is shared by all
        /// instances, and its interval and Tick handler are set in the private constructor.
        /// </summary>
        static readonly DispatcherTimer HideNotificationsTimer = new DispatcherTimer(DispatcherPriority.Background);
        /// <summary>
        /// Read once when the type is first used, so Rhino's main window must already exist by
        /// then.
        /// </summary>
        static readonly IntPtr WinHandle = RhinoWindows.RhinoWinApp.MainWindow.Handle;

        /// <summary>
        /// Creates a bare instance without a model or any event wiring; only the private
        /// constructor behind Instance sets these up.
        /// </summary>
        public MainVM()
        {
        }

        MainVM(MainModel model)
        {
            // The collection handlers are attached before Model.UpdateLayers runs, so the layers
            // filled in by that first call get their property handlers.
            Layers.CollectionChanged += Layers_CollectionChanged;
            AllMeshData.CollectionChanged += MeshData_CollectionChanged;
            Model = model;
            Model.UpdateLayers(this);
            Model.DocumentClosing += () => ClearAll();
            // Layer changes are ignored while a fetch, push or refresh runs, so the layer tree is
            // not rebuilt during one of those tasks.
            Model.LayersChanged += () =>
            {
                if (!TaskIsRunning)
                    Model.UpdateLayers(this);
            };
            // Only edits on layers that a push would send mark the push button as having pending
            // work.
            Model.RhinoContentChanged += (Guid layId) =>
            {
                if (SelectedLayers.Contains(layId))
                    PushButtonHighlighted = true;
            };
            Model.SiteBlockMoved += () =>
            {
                if (Project != null)
                {
                    ReportSiteMoved();
                }
            };

            LocalThread = Dispatcher.CurrentDispatcher;

            UpdateProposals += (List<UxItem> proposals) => LocalThread.BeginInvoke(DispatcherPriority.Normal, UpdateProposalsAction, proposals);
            UpdateMeshData += (List<CategoryMeshData> newData) => LocalThread.BeginInvoke(DispatcherPriority.Normal, UpdateMeshDataAction, newData);
            // Info notifications start the hide timer; error notifications below do not, so errors
            // stay until cleared.
            AddNotification += (string t, string b) =>
            {
                LocalThread.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
                {
                    Notifications.Add(FormaNotification.Create(t, b, false));
                    HideNotificationsTimer.Start();
                });
            };
            AddErrorNotification += (string b, int? statusCode) =>
                LocalThread.BeginInvoke(DispatcherPriority.Normal, (Action)delegate { Notifications.Add(FormaNotification.Create("Error", b, true, statusCode)); });
            RemoveNotification += (string i) => LocalThread.BeginInvoke(DispatcherPriority.Normal, RemoveNotificationAction, i);

            HideNotificationsTimer.Interval = TimeSpan.FromSeconds(8);
            HideNotificationsTimer.Tick += HideNotificationsAction;

            // A failed sign-in resets the URL on the UI thread, which clears the project and
            // proposals through the Url setter.
            Autodesk.DataExchange.Authentication.ForgeAuthentication.LoginFailed += () =>
            {
                LocalThread.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
                {
                    Url = null;
                });
            };
            Autodesk.DataExchange.Authentication.ForgeAuthentication.LoggedIn += (string u) =>
            {
                UserLoggedIn = true;
                UserId = u;
            };
            version = Assembly.GetExecutingAssembly()!.GetName()!.Version!;
            Model.CheckForUpdates(this);
            // Checked on every Rhino idle cycle so that open layer popups close once another
            // application takes focus.
            RhinoApp.Idle += CheckIfWindowIsActive;
            Rhino.Runtime.Notifications.NotificationCenter.Notifications.CollectionChanged += Notifications_CollectionChanged;
            Notifications.CollectionChanged += (object s, NotifyCollectionChangedEventArgs e) =>
            {
                NotifyPropertyChanged(nameof(HasNotifications));
            };
        }

        /// <summary>
        /// Hides one notification per tick: it stops the timer, hides the first visible non-error
        /// entry and restarts the timer. Three visible info notifications therefore disappear one
        /// by one over three intervals of 8 seconds. The timer stays stopped once none are left.
        /// </summary>
        private void HideNotificationsAction(object sender, EventArgs e)
        {
            HideNotificationsTimer.Stop();
            FormaNotification toHide = Notifications.FirstOrDefault(n => !n.IsError && n.IsVisible);
            if (toHide != null)
            {
                toHide.IsVisible = false;
                NotifyPropertyChanged(nameof(HasNotifications));
                HideNotificationsTimer.Start();
            }
        }

        /// <summary>
        /// Ignores blank or unknown ids. Otherwise it removes the entry from the panel list and
        /// also from Rhino's own notification center.
        /// </summary>
        private void RemoveNotificationAction(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return;
            FormaNotification notif = Notifications.FirstOrDefault(i => i.Id == id);
            if (notif == null)
                return;
            Notifications.Remove(notif);
            notif.RemoveRhinoNotification();
        }

        /// <summary>
        /// Watches Rhino's global notification center so that each notification added there can be
        /// observed for its show event.
        /// </summary>
        private void Notifications_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (Rhino.Runtime.Notifications.Notification item in e.NewItems)
                    item.PropertyChanged += Notification_PropertyChanged;
            }
            if (e.OldItems != null)
            {
                foreach (Rhino.Runtime.Notifications.Notification item in e.OldItems)
                    item.PropertyChanged -= Notification_PropertyChanged;
            }
        }

        /// <summary>
        /// Records the Id of the Rhino notification that most recently raised ShowEventId.
        /// </summary>
        private void Notification_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "ShowEventId")
                return;
            LastShownNotificationId = (sender as Rhino.Runtime.Notifications.Notification)["Id"];
        }

        /// <summary>
        /// New categories are hooked for their property changes, and terrain items take the terrain
        /// mode saved in Settings, so the user's choice survives a new fetch.
        /// </summary>
        private void MeshData_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (CategoryMeshData item in e.NewItems)
                {
                    item.PropertyChanged += MeshData_PropertyChanged;
                    if (item.IsTerrainItem)
                        item.TerrainMode = Settings.TerrainMode;
                }
            }
            if (e.OldItems != null)
            {
                foreach (CategoryMeshData item in e.OldItems)
                    item.PropertyChanged -= MeshData_PropertyChanged;
            }
        }

        
        /// <summary>
        /// Reacts to per-category commands from the panel. A requested bake is reported and its
        /// preview hidden only when Model.BakeCategory returns true. Toggling Show is reported and
        /// passed on to the model. A terrain mode change is stored in the shared Settings and the
        /// terrain material is updated.
        /// </summary>
        private void MeshData_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "BakeRequested")
            {
                var item = sender as CategoryMeshData;
                if (item != null && Model.BakeCategory(item))
                {
                    ReportFormaLayerBaked(item.Category);
                    item.Show = false;
                }
            }
            if (e.PropertyName == "Show")
            {
                var item = sender as CategoryMeshData;
                if (item != null)
                {
                    ReportFormaLayerOnOff(item.Name, item.Show);
                    Model.ShowHideCategory(item.Category);
                }
            }
            if (e.PropertyName == "TerrainMode")
            {
                var item = sender as CategoryMeshData;
                if (item != null)
                {
                    Settings.TerrainMode = item.TerrainMode;
                    Model.UpdateTerrainMaterial(Settings.SelectedMapMode);
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread and replaces all categories. Each item's CanBake is set before it
        /// is added, so the added handler sees the final value. The active view is redrawn to show
        /// the new previews.
        /// </summary>
        private void UpdateMeshDataAction(List<CategoryMeshData> categories)
        {
            AllMeshData.Clear();
            foreach (CategoryMeshData categoryMeshData in categories)
            {
                categoryMeshData.CanBake = Model.CanBakeCategory(categoryMeshData.Category);
                AllMeshData.Add(categoryMeshData);
            }
            Model.Doc.Views.ActiveView.Redraw();
        }

        /// <summary>
        /// Replaces the proposal list and reselects by the id stored on the project. If the stored
        /// proposal is no longer listed, the selection becomes null. Assumes Project is set, which
        /// holds because only RefreshProposals posts here and it returns early when Project is
        /// null.
        /// </summary>
        private void UpdateProposalsAction(List<UxItem> proposals)
        {
            string savedId = Project.ProposalId;
            Proposals.Clear();
            foreach (var prop in proposals)
                Proposals.Add(prop);
            SelectedProposal = Proposals.FirstOrDefault(p => p.Id == savedId);
        }

        /// <summary>
        /// Top-level layers followed by their direct children; used only to find sibling popups to
        /// close.
        /// </summary>
        IEnumerable<LayerItem> AllLayers => Layers.Concat(Layers.SelectMany(l => l.Items));

        /// <summary>
        /// Any add, remove or reset recomputes the selection. Handlers go on each added layer and
        /// its current children, and come off removed ones.
        /// </summary>
        private void Layers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            SelectedLayersChanged();
            if (e.NewItems != null)
            {
                foreach (LayerItem layer in e.NewItems)
                {
                    layer.PropertyChanged += Layer_PropertyChanged;
                    foreach (LayerItem child in layer.Items)
                        child.PropertyChanged += Layer_PropertyChanged;
                }
            }
            if (e.OldItems != null)
            {
                foreach (LayerItem layer in e.OldItems)
                {
                    layer.PropertyChanged -= Layer_PropertyChanged;
                    foreach (LayerItem child in layer.Items)
                        child.PropertyChanged -= Layer_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// Raises change notices for the derived layer properties, then rebuilds SelectedLayers
        /// from the top-level layers that contribute geometry, expanded through
        /// GetAllSelectedLayers. Any selection change marks the push as pending.
        /// </summary>
        internal void SelectedLayersChanged()
        {
            NotifyPropertyChanged(nameof(LayersCount));
            NotifyPropertyChanged(nameof(AllNoneLayers));
            NotifyPropertyChanged(nameof(HasSelectedLayers));
            SelectedLayers =
                Layers
                .Where(l => l.ContributesGeometry)
                .SelectMany(l => l.GetAllSelectedLayers())
                .Select(l => l.UniqueId).ToHashSet();
            PushButtonHighlighted = true;
        }

        /// <summary>
        /// Popup-open events on any layer close the other popups; the guard is toggled through the
        /// callback so those closing changes are ignored here. Other changes apply only to
        /// top-level layers. Checking or recategorising one top-level layer copies the new value to
        /// every other UI-selected top-level layer, so a multi-selection is edited as a group.
        /// </summary>
        private void Layer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!listenToEvents)
                return;
            LayerItem pressed = sender as LayerItem;
            if (e.PropertyName == "OpenCategories")
            {
                LayerItem.CloseSiblingPopups(AllLayers, pressed, v => listenToEvents = v, true);
                return;
            }
            if (e.PropertyName == "OpenSelectionMode")
            {
                LayerItem.CloseSiblingPopups(AllLayers, pressed, v => listenToEvents = v, false);
                return;
            }
            if (!Layers.Contains(pressed))
                return;
            if (e.PropertyName == "IsChecked")
            {
                // The guard stays off while copies are made, so each copied change does not start
                // another round of copying.
                listenToEvents = false;
                var others = Layers.Where(l => l.UiSelected && l != pressed);
                if (others.Any())
                    foreach (LayerItem layer in others)
                        layer.IsChecked = pressed.IsChecked;
                SelectedLayersChanged();
                listenToEvents = true;
            }
            if (e.PropertyName == "SelectionMode")
                SelectedLayersChanged();
            if (e.PropertyName == "Category")
            {
                var others = Layers.Where(l => l.UiSelected && l != pressed);
                if (others.Any())
                {
                    listenToEvents = false;
                    foreach (LayerItem layer in others)
                        layer.Category = pressed.Category;
                    listenToEvents = true;
                }
            }
        }

        /// <summary>
        /// Standard layers are added on the calling thread before the background task starts. The
        /// proposal check runs inside the task, so its finally block still clears TaskIsRunning
        /// when no proposal is selected.
        /// </summary>
        public void FetchFromForma()
        {
            ClearAllErrorNotifications();
            TaskIsRunning = true;
            Model.AddStandardLayers();
            Task.Factory.StartNew(() =>
            {
                using (var log = new Logging())
                {
                    try
                    {
                        if (SelectedProposal == null)
                        {
                            AddErrorNotification("Please enter a valid Forma URL and select a proposal.", null);
                            return;
                        }
                        var newData = new List<CategoryMeshData>();
                        // The model fills newData and returns an error text; whatever data was
                        // gathered is still shown even when errors are reported.
                        var errorString = Model.FetchFromForma(Project, newData);
                        if (!string.IsNullOrWhiteSpace(errorString))
                            AddErrorNotification(errorString, null);
                        UpdateMeshData(newData);
                        ReportGetSite();
                        SyncButtonHighlighted = false;
                    }
                    catch (Exception exc)
                    {
                        ApiErrorInfo info = ApiErrorInfo.From(exc);
                        AddErrorNotification(info.Message, info.StatusCode);
                        log.CaptureException(exc);
                    }
                    finally
                    {
                        TaskIsRunning = false;
                    }
                }
            });
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not shift entries not yet visited. Each removed
        /// error is also removed from Rhino's notification center.
        /// </summary>
        private void ClearAllErrorNotifications()
        {
            for (int i = Notifications.Count - 1; i >= 0; i--)
            {
                FormaNotification notif = Notifications[i];
                if (notif.IsError)
                {
                    Notifications.RemoveAt(i);
                    notif.RemoveRhinoNotification();
                }
            }
        }

        /// <summary>
        /// Sends the geometry of the selected layers to the current project on a background task.
        /// Begin and end reports share one pushId so the two events can be paired.
        /// </summary>
        public void PushGeometry()
        {
            ClearAllErrorNotifications();
            TaskIsRunning = true;
            Task.Factory.StartNew(() =>
            {
                using (var log = new Logging())
                {
                    // The "n" format gives 32 hex digits without hyphens; the first 8 form a short
                    // id for this push.
                    string pushId = Guid.NewGuid().ToString("n").Substring(0, 8);
                    try
                    {
                        List<LayerItem> geometryLayers =
                            Layers
                                .Where(l => l.ContributesGeometry)
                                .SelectMany(l => l.GetAllSelectedLayers()).ToList();
                        // Only a top-level layer named exactly "Default" counts here; nested
                        // layers are not checked.
                        bool defLayerUsed = Layers.Any(l => l.Name == "Default");
                        ReportBeginPushGeometry(geometryLayers.Count, pushId, defLayerUsed);
                        var errors = Model.PushAction(log, Project, geometryLayers, out int numGeo);
                        if (!string.IsNullOrWhiteSpace(errors))
                            AddErrorNotification(errors, null);
                        ReportEndPushGeometry(geometryLayers.Count, pushId, defLayerUsed, numGeo);
                        PushButtonHighlighted = false;
                    }
                    catch (Exception exc)
                    {
                        ApiErrorInfo info = ApiErrorInfo.From(exc);
                        AddErrorNotification(info.Message, info.StatusCode);
                        log.CaptureException(exc, pushId);
                    }
                    finally
                    {
                        TaskIsRunning = false;
                    }
                }
            });
        }

        /// <summary>
        /// Does nothing without a parsed project. Otherwise it requests the proposal list and the
        /// site in parallel for the project's data region and waits for both. Proposals go to the
        /// UI thread through UpdateProposals, while ProjectName is set directly.
        /// </summary>
        internal void RefreshProposals()
        {
            ClearAllErrorNotifications();
            if (Project == null)
                return;
            TaskIsRunning = true;
            Task.Factory.StartNew(() =>
            {
                using (var log = new Logging())
                {
                    try
                    {
                        var authenticator = new FormaRhinoCore.FormaClient.Authenticator();
                        var formaClient = new Forma.FormaClient(authenticator)
                            .WithAuth()
                            .WithRegion(Project.DataRegion);
                        Task<List<Proposal.Results>> t1 = formaClient.ListAllProposalsAsync(Project.ProjectId);
                        Task<Site.Response> t2 = formaClient.Site.GetSiteAsync(Project?.ProjectId);
                        // If either request fails, WaitAll throws an AggregateException, which the
                        // catch turns into an error notification, so neither result is applied.
                        Task.WaitAll(t1, t2);
                        // Each proposal becomes a UxItem named from its properties (null when
                        // missing), with the id taken from its URN.
                        var allProposals = t1.Result.Select(p => new UxItem { Name = p.Properties?.Name, Id = UrnHandling.IdFromUrn(p.Urn) }).ToList();
                        UpdateProposals?.Invoke(allProposals);
                        ProjectName = t2.Result.Name;
                    }
                    catch (Exception exc)
                    {
                        ApiErrorInfo info = ApiErrorInfo.From(exc);
                        AddErrorNotification(info.Message, info.StatusCode);
                        log.CaptureException(exc);
                    }
                    finally
                    {
                        TaskIsRunning = false;
                    }
                }
            });
        }

        /// <summary>
        /// Every report method logs the action twice: once as a "rhino:"-prefixed event with
        /// camelCase data, and once as a general action ("Load", "Use" or "Save") with snake_case
        /// fields.
        /// </summary>
        private void ReportGetSite()
        {
            Logging.ReportAction(Project, "rhino: bring-site-polyline");
            Logging.ReportAction(Project, "Load", true);
        }

        private void ReportSiteMoved()
        {
            Logging.ReportAction(Project, "rhino: site-block-moved");
            Logging.ReportAction(Project, "Use", true, ("rhino_action", "site_block_moved"));
        }

        private void ReportFormaLayerBaked(Category layer)
        {
            Logging.ReportAction(Project, "rhino: bake-forma-layer", additionalData: ("layer", layer));
            Logging.ReportAction(Project, "Use", true, ("layer", layer), ("rhino_action", "bake_forma_layer"));
        }

        private void ReportFormaLayerOnOff(string layer, bool v)
        {
            Logging.ReportAction(Project, "rhino: show-forma-layer-changed", additionalData: new[]{("layer", (object)layer), ("state", v)});
            Logging.ReportAction(Project, "Use", true, ("layer", layer), ("state", v), ("rhino_action", "show_forma_layer_changed"));
        }

        private void ReportBeginPushGeometry(int count, string pushId, bool defaultUsed)
        {
            Logging.ReportAction(Project, "rhino: begin-push-geometry", additionalData: new[] { ("layersSelected", (object)count), ("id", pushId), ("defaultLayerUsed", defaultUsed) });
            Logging.ReportAction(Project, "Save", true,
                ("layers_selected", count), 
                ("push_id", pushId), 
                ("default_layer_used", defaultUsed),
                ("frame", "start"));
        }

        private void ReportEndPushGeometry(int count, string pushId, bool defaultUsed, int numGeo)
        {
            Logging.ReportAction(Project, "rhino: push-geometry-completed", additionalData: new[] { ("layersSelected", (object)count), ("id", pushId), ("defaultLayerUsed", defaultUsed), ("geomCount", numGeo) });
            Logging.ReportAction(Project, "Save", true,
                ("layers_selected", count),
                ("push_id", pushId),
                ("default_layer_used", defaultUsed),
                ("geom_count", numGeo),
                ("frame", "end"));
        }

        /// <summary>
        /// Rebuilds state from saved JSON. Newtonsoft populates get-only collections by adding to
        /// them, so ClearAll runs first to avoid duplicates. Population targets Instance, and the
        /// layer tree is refreshed from the model once refreshing is allowed again.
        /// </summary>
        internal void Restore(string data)
        {
            ShouldUpdateProposals = false;
            ClearAll();
            Newtonsoft.Json.JsonConvert.PopulateObject(data, Instance);
            ShouldUpdateProposals = true;
            Model.UpdateLayers(this);
        }

        /// <summary>
        /// Empties the serialized collections and resets the URL. Through the Url setter this also
        /// clears project, proposal and project name.
        /// </summary>
        private void ClearAll()
        {
            Layers.Clear();
            Functions.Clear();
            Proposals.Clear();
            Url = null;
        }

        /// <summary>
        /// Drops the stored token and the logged-in flag, then opens the service's sign-out page in
        /// the default browser.
        /// </summary>
        internal void LogOut()
        {
            FormaRhinoCore.FormaClient.Authenticator.ResetToken();
            UserLoggedIn = false;
            Utils.ShellExecuteUrl("https://developer.api.autodesk.com/authentication/v2/logout");
        }

        /// <summary>
        /// Keeps layer popups open when Rhino's main window or any other window created by a thread
        /// of this process has focus. Otherwise every popup flag on the top-level layers and their
        /// children is cleared.
        /// </summary>
        private void CheckIfWindowIsActive(object sender, EventArgs e)
        {
            var foreground = GetForegroundWindow();
            if (WinHandle == foreground)
                return;

            // The return value is the id of the thread that created the foreground window, so it
            // is compared against this process's thread ids below.
            int pid = (int)GetWindowThreadProcessId(foreground, IntPtr.Zero);
            Process thisProc = Process.GetCurrentProcess();

            foreach (ProcessThread thread in thisProc.Threads)
            {
                if (pid == thread.Id)
                    return;
            }

            foreach (var layer in Layers)
            {
                layer.OpenCategories = false;
                layer.OpenSelectionMode = false;
                foreach (var child in layer.Items)
                {
                    child.OpenCategories = false;
                    child.OpenSelectionMode = false;
                }
            }
        }

    }
}
