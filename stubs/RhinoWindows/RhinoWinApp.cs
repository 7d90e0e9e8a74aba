// Stand-in for the CAD host's Windows application object (RhinoWindows).
using System;

namespace RhinoWindows
{
    public static class RhinoWinApp
    {
        /// <summary>The host runs without a window here, so its handle is zero.</summary>
        public static HostWindow MainWindow { get; } = new HostWindow();
    }

    public class HostWindow
    {
        public IntPtr Handle => IntPtr.Zero;
    }
}
