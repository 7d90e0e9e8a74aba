// Stand-in for the CAD host's namespaces that the plug-in imports but takes no type from (RhinoCommon).
namespace Rhino.Collections
{
    internal static class Imported { }
}

namespace Rhino.UI.Controls
{
    internal static class Imported { }
}
