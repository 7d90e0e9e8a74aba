/*
 * Code-behind for a WPF panel hosted in Rhino. It binds to the shared MainVM instance and routes
 * errors reported through Logging into the view model's notifications. The button and mouse
 * handlers mostly forward to view-model or model calls. A render-priority timer runs for the
 * panel's lifetime and animates a spinner while the view model reports a running task. The URL box
 * selects its text on focus and can be prefilled from the clipboard.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

using Rhino;
using Rhino.FileIO;
using Rhino.Runtime;
using Notifications = Rhino.Runtime.Notifications;

using RhinoWindows;
using RhinoWindows.Controls;

using FormaRhinoCore;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FormaRhino {
  /// <summary>
  /// Interaction logic for MainPanel.xaml
  /// </summary>
  public partial class MainPanel : System.Windows.Controls.UserControl, IComponentConnector, IStyleConnector {
    public MainVM Vm { get { return DataContext as MainVM; } }

    public MainPanel() {
      InitializeComponent();

      var vm = MainVM.Instance;
      DataContext = vm;
      // A title "Fetch" and message "timeout" become the notification text "Fetch: timeout",
      // passed on with the status code.
      Logging.RegisterShowErrorToUserAction((title, message, statusCode) => vm.AddErrorNotification(title + ": " + message, statusCode));

      var timer = new DispatcherTimer(DispatcherPriority.Render);
      timer.Tick += UpdateLoadingPolys;
      // A 42 ms interval gives about 24 ticks per second. With N = 20, the bright spot circles the
      // ring in about 0.84 s. The timer is never stopped, so idle ticks just keep the ring
      // collapsed.
      timer.Interval = TimeSpan.FromMilliseconds(42);
      timer.Start();
    }

    /// <summary>
    /// This field is static, so the 200 ms debounce is shared by every MainPanel. A focus event
    /// arriving within 200 ms of the last accepted one is ignored entirely.
    /// </summary>
    static DateTime LastFocusEvent = DateTime.MinValue;
    void UrlBoxGotLostFocusHandler(object sender, RoutedEventArgs e) {
      var now = DateTime.Now;
      if (now - LastFocusEvent < TimeSpan.FromMilliseconds(200)) return;
      else LastFocusEvent = now;

      if (e.RoutedEvent.Name == FrameworkElement.GotFocusEvent.Name) {
        // we got the focus:
        if (string.IsNullOrWhiteSpace(urlBox.Text)) {
          var clip = Utils.GetClipboardContent();
          // The text box is filled only when it is empty and ReadSmUrl accepts the clipboard text.
          if (Utils.ReadSmUrl(clip, out _))
            urlBox.Text = clip;
        }
        if (urlBox.SelectionLength == 0)
          urlBox.SelectAll();
      } else {
        // we lost the focus:
        urlBox.Select(0, 0);
      }
    }

    private int N = 20;
    private int loadingStep;

    /// <summary>
    /// Shows a ring of N polygons while a task runs, fading them so that the brightest one moves
    /// one step each tick; hides the ring otherwise.
    /// </summary>
    void UpdateLoadingPolys(object sender, EventArgs e) {
      if (Vm == null || !Vm.TaskIsRunning) {
        Loading.Visibility = Visibility.Collapsed;
        return;
      }
      // The ring is built on the first running tick and rebuilt only if the child count no longer
      // matches N.
      if (Loading.Children.Count != N) {
        Loading.Children.Clear();
        for (int i = 0; i < N; i++) {
          var transform = new TransformGroup();
          // Shifting up 16 before rotating by i*360/N places each wedge on a radius-16 circle, 18°
          // apart for N = 20.
          transform.Children.Add(new TranslateTransform(0, -16));
          transform.Children.Add(new RotateTransform(i * 360.0 / N));
          Loading.Children.Add(new Polygon {
            Points = new PointCollection { new Point(-2, -4), new Point(2, -4), new Point(1, 4), new Point(-1, 4) },
            Fill = Brushes.Gray,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = transform,
          });
        }
      }
      Loading.Visibility = Visibility.Visible;
      loadingStep = (loadingStep + 1) % N;
      // Opacities run from 1/N to 1. For N = 20 and loadingStep = 5, child 5 gets 1/20 and child 4
      // gets 20/20. The brightest wedge therefore trails the dimmest, and both advance one place
      // each tick.
      for (int i = 0; i < N; i++)
        Loading.Children[i].Opacity = (double)((i - loadingStep + N) % N + 1) / N;
    }

    private void SiteButton_Click(object sender, RoutedEventArgs e) {
      Vm.FetchFromForma();
    }

    private void PushButton_Click(object sender, RoutedEventArgs e) {
      Vm.PushGeometry();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e) {
      Vm.RefreshProposals();
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e) {
      Utils.SetClipboardContent(Vm.Url);
    }

    private void OpenUpdateDialog(object sender, RoutedEventArgs e) {
      Vm.Model.OpenUpdateDownload(Notifications.ButtonType.Confirm);
    }

    void TextBlock_OpenUpdateDialog(object sender, MouseButtonEventArgs e) {
      Vm.Model.UpdateNotification.ShowModal();
    }

    void DockPanel_PreviewMouseUp(object sender, MouseButtonEventArgs e) {
      var element = sender as FrameworkElement;
      if (element is null) return;

      var layerItem = element.DataContext as LayerItem;
      if (layerItem is null) return;

      // Releasing the mouse anywhere over a layer row flips whether its categories are shown.
      layerItem.OpenCategories = !layerItem.OpenCategories;
    }

    void RequestBake_Click(object sender, RoutedEventArgs e) {
      var button = sender as Button;
      if (button is null) return;

      var categoryMeshData = (button.DataContext as CategoryMeshData);
      if (categoryMeshData is null) return;

      // The bake is only signalled by raising a "BakeRequested" property change on the category's
      // data; nothing else is changed here.
      categoryMeshData.NotifyPropertyChanged("BakeRequested");
    }

    void AboutButton_Click(object sender, RoutedEventArgs e) {
      // The About box opens modally, owned by Rhino's main window handle.
      var dialog = new AboutBox(RhinoWinApp.MainWindow.Handle, Vm.Version);
      dialog.ShowDialog();
    }
  }
}
