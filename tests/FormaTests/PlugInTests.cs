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
        }
    }
}
