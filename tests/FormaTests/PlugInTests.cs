/*
 * Runs the plug-in inside the shared Host on its UI thread. Checks that the Forma command
 * registers and opens its panel, that the panel docks beside an open properties panel, and that
 * object lookup rejects inputs that are not object ids.
 */
using FormaRhino;
using Rhino;
using Rhino.UI;
using Xunit;

namespace FormaTests
{
    public class PlugInTests
    {
        [Fact]
        public void FormaCommandRegistersAndOpensThePanel()
        {
            Assert.NotNull(Host.PlugIn);
            Assert.True(Host.Run(() => RhinoApp.RunScript("Forma", true)));
            Assert.True(Panels.IsPanelRegistered(typeof(MainPanelHost).GUID));
            Assert.Contains(typeof(MainPanelHost).GUID, Panels.GetOpenPanelIds());
            // With the properties panel open, the panel opens beside it.
            var properties = typeof(Rhino.UI.ObjectProperties.PropertiesEditorPanel).GUID;
            // The panel is closed first so that running the command again opens it anew, now next
            // to the properties panel.
            Assert.True(Host.Run(() => { Panels.ClosePanel(typeof(MainPanelHost).GUID); Panels.OpenPanel(properties); return RhinoApp.RunScript("Forma", true); }));
            Assert.Equal(properties, Panels.SiblingOf(typeof(MainPanelHost).GUID));
            Panels.ClosePanel(properties);
        }

        [Fact]
        public void RhinoObjectLookupGivesNullForWhatIsNoObjectId()
        {
            Assert.Null(FormaRhinoCore.Utils.TryGetRhinoObject("not-a-guid"));
            Assert.Null(FormaRhinoCore.Utils.TryGetRhinoObject(new { ReferenceID = (string)null }));
        }
    }
}
