// Example host program: does the CAD host's part for the plug-in and no more. It loads the plug-in
// assembly, runs its load hook, raises Initialized, and runs the command names typed on standard
// input (one per line, until end of input or "Exit") on a thread that pumps a WPF dispatcher, as
// the host's UI thread does. It constructs no panel.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using Rhino;
using Rhino.PlugIns;

namespace FormaHost
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            var path = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FormaRhino.dll"));
            var dispatcher = Dispatcher.CurrentDispatcher;
            if (PlugIn.LoadPlugIn(Assembly.LoadFrom(path)) == null)
                return 1;
            RhinoApp.RaiseInitialized();

            // Mono's Dispatcher implements only BeginInvoke with a priority first, so each command is
            // queued that way and the reader waits for it before reading the next line.
            var frame = new DispatcherFrame();
            new Thread(() =>
            {
                string line;
                var done = new ManualResetEventSlim();
                while ((line = Console.ReadLine()) != null && !line.Trim().Equals("Exit", StringComparison.OrdinalIgnoreCase))
                {
                    if (line.Trim().Length == 0)
                        continue;
                    done.Reset();
                    dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                    {
                        try { RhinoApp.RunScript(line, true); }
                        finally { done.Set(); }
                    }));
                    done.Wait();
                }
                dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => frame.Continue = false));
            }) { IsBackground = true }.Start();
            Dispatcher.PushFrame(frame);

            RhinoApp.Exit();
            return 0;
        }
    }
}
