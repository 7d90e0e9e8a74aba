// Stand-in for the CAD host's application object, units and maths helpers (RhinoCommon).
using System;
using System.Linq;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino
{
    public static class RhinoApp
    {
        public static Version Version { get; } = new Version(8, 0, 0, 0);

        public static event EventHandler Initialized;
        public static event EventHandler Idle;

        public static void WriteLine(string message) => Console.WriteLine(message);

        // The host's part: the real host raises these and runs commands itself.
        public static void RaiseInitialized() => Initialized?.Invoke(null, EventArgs.Empty);

        /// <summary>Runs the command whose English name is typed (leading '_' or '-' ignored).</summary>
        public static bool RunScript(string script, bool echo)
        {
            var name = script.Trim().TrimStart('_', '-');
            var command = Command.Find(name);
            if (command == null)
            {
                WriteLine($"Unknown command: {name}");
                return false;
            }
            return command.Run(RhinoDoc.ActiveDoc, RunMode.Interactive) == Result.Success;
        }

        /// <summary>Shuts the loaded plug-ins down, as the host does when it closes.</summary>
        public static void Exit()
        {
            foreach (var p in PlugIn.LoadedPlugIns.ToArray())
                p.Shutdown();
        }
    }

    public enum UnitSystem { None, Millimeters, Centimeters, Meters, Kilometers, Inches, Feet }

    public static class RhinoMath
    {
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

        /// <summary>Factor that turns lengths in `from` units into `to` units.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) => MetresPerUnit(from) / MetresPerUnit(to);

        static double MetresPerUnit(UnitSystem u)
        {
            switch (u)
            {
                case UnitSystem.Millimeters: return 0.001;
                case UnitSystem.Centimeters: return 0.01;
                case UnitSystem.Kilometers: return 1000;
                case UnitSystem.Inches: return 0.0254;
                case UnitSystem.Feet: return 0.3048;
                default: return 1;
            }
        }
    }
}
