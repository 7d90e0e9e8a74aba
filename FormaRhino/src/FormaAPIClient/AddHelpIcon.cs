using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Forma;
using FormaRhinoCore;

namespace FormaAPIClient
{
    /// <summary>
    /// Adds a help icon to the top right corner of a window; clicking it opens the help article.
    /// </summary>
    public static class AddHelpIcon
    {
        public static void AddTo(Window window)
        {
            if (window.Content is not Panel panel)
                return;
            var icon = new TextBlock
            {
                Text = "?",
                FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand,
                ToolTip = "Help",
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
            };
            icon.MouseLeftButtonUp += (_, _) => Utils.ShellExecuteUrl(FormaConstants.HelpUrl);
            panel.Children.Add(icon);
        }
    }
}
