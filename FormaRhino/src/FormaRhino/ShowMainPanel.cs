/*
 * Registers a dockable Rhino panel that hosts the WPF MainPanel, and provides the Forma command
 * that opens it, docked beside the Properties panel when one is open. The command's constructor
 * stores itself in the static Instance and registers the panel under the command's English name
 * with a toolbar icon. ClosePanel closes the panel only when the active document has one.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Rhino.UI.ObjectProperties;

namespace FormaRhino;

///////////////////////////////////////////////////////////////////////////////////////////////
// Host class of the user interface panel
///////////////////////////////////////////////////////////////////////////////////////////////
[System.Runtime.InteropServices.Guid("676D16B2-7B6F-4B57-9A4A-A431492C83F4")]
public class MainPanelHost : RhinoWindows.Controls.WpfElementHost
{
    /// <summary>
    /// The document serial number is not used; each host wraps a new MainPanel.
    /// </summary>
    public MainPanelHost(uint docSn) : base(new MainPanel(), null)
    {
    }
}

public class ShowMainPanel : Command
{
    public override string EnglishName => "Forma";

    public static ShowMainPanel Instance { get; private set; }

    public ShowMainPanel()
    {
        Instance = this;

        var icon = FormaRhinoCore.Utils.GetIconFromName("ToolbarIconLight.png");
        Panels.RegisterPanel(FormaPlugin.Instance, typeof(MainPanelHost), this.EnglishName, icon);
    }

    public static void ClosePanel()
    {
        try
        {
            // The panel is identified by the Guid attribute on MainPanelHost, the same ID the
            // command opens.
            var panelId = typeof(MainPanelHost).GUID;
            var panel = Panels.GetPanel<MainPanelHost>(RhinoDoc.ActiveDoc);
            if (panel != null)
                Panels.ClosePanel(panelId);
        }
        catch { }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        try
        {
            var panelId = typeof(MainPanelHost).GUID;

            // The default Guid means "not found"; each open panel ID whose first panel is a
            // PropertiesEditorPanel overwrites it, so the last match wins.
            var propertiesPanelId = new System.Guid();
            foreach (var id in Panels.GetOpenPanelIds())
            {
                var panels = Panels.GetPanels(id, doc);
                var first = panels?.FirstOrDefault();
                if (first?.GetType() == typeof(PropertiesEditorPanel))
                    propertiesPanelId = id;
            }


            if (propertiesPanelId == new System.Guid())
            {
                // No properties panel, just open normally
                Panels.OpenPanel(panelId);
            }
            else if (!Panels.OpenPanelAsSibling(panelId, propertiesPanelId, true))
            {
                // Failed to open as sibling, fallback to open normally
                Panels.OpenPanel(panelId);
            }
            
            RhinoApp.WriteLine("Forma: Opened main panel");
            return Result.Success;
        }
        catch
        {
            // Any exception from the panel calls reports failure to Rhino instead of propagating.
            return Result.Failure;
        }
    }
}
