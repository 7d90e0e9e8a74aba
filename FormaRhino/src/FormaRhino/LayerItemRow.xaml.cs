/*
 * Code-behind for one layer row. Mouse-up handlers toggle flags on the row's LayerItem data
 * context, and the bound markup can react to those flags.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Rhino;

namespace FormaRhino
{
    /// <summary>
    /// Interaction logic for LayerItemRow.xaml
    /// </summary>
    public partial class LayerItemRow : UserControl
    {
        public LayerItemRow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Preview events tunnel, so this runs before child elements handle the mouse-up. It does
        /// nothing if the sender is not a FrameworkElement or its data context is not a LayerItem.
        /// </summary>
        private void DockPanel_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            if (element != null)
            {
                LayerItem layer = element.DataContext as LayerItem;     
                if (layer != null)
                {
                    layer.OpenCategories = !layer.OpenCategories;
                }
            }
        }

        /// <summary>
        /// Same guard as above; each mouse-up flips OpenSelectionMode once.
        /// </summary>
        private void SelectionModeBox_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            if (element != null)
            {
                LayerItem layer = element.DataContext as LayerItem;
                if (layer != null)
                {
                    layer.OpenSelectionMode = !layer.OpenSelectionMode;
                }
            }
        }
    }
}
