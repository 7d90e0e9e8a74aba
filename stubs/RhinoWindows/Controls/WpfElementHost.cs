// Stand-in for the CAD host's panel host of a WPF element (RhinoWindows).
namespace RhinoWindows.Controls
{
    /// <summary>Holds the element a panel shows; the stand-in never constructs panels.</summary>
    public class WpfElementHost
    {
        public WpfElementHost(object wpfElement, object dataContext) { }
    }
}
