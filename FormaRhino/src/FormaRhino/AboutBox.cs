/*
 * Shows an about window tied to a native main window. The constructor stores the version text and
 * sets that window as owner. Once the window's native source exists, the embedded About.rtf
 * resource is loaded into the aboutText document and a help icon is added. The button closes the
 * window, and a hyperlink click opens its URI through Utils.ShellExecuteUrl.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using FormaAPIClient;
using Forma;
using FormaRhinoCore;

namespace FormaRhino
{
    /// <summary>
    /// Interaction logic for AboutBox.xaml
    /// </summary>
    public partial class AboutBox : Window
    {
        public string Version { get; }

        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);
            var assembly = Assembly.GetExecutingAssembly();
            // The name must match the embedded resource's full manifest name exactly, or
            // GetManifestResourceStream returns null.
            using var rtfStream = assembly.GetManifestResourceStream("FormaRhino.EmbeddedResources.About.rtf");
            new TextRange(this.aboutText.Document.ContentStart, this.aboutText.Document.ContentEnd)
                .Load(rtfStream, DataFormats.Rtf);
            AddHelpIcon.AddTo(this);
        }

        public AboutBox(nint mainWinHandle, string version)
        {
            Version = version;
            this.InitializeComponent();
            new WindowInteropHelper(this).Owner = mainWinHandle;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Hyperlink_MouseLeftButtonDown(object sender, MouseEventArgs e)
        {
            Utils.ShellExecuteUrl((((Hyperlink)sender).NavigateUri).ToString());
        }

    }
}
