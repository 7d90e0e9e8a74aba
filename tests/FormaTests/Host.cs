using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Threading;
using FormaRhino;
using Rhino;
using Rhino.PlugIns;
using Xunit;

namespace FormaTests
{
    /// <summary>
    /// Does the host's part once per test run: a UI thread that pumps a WPF dispatcher, the plug-in
    /// loaded on it (OnLoad, Initialized, commands created), as the example host program does.
    /// </summary>
    public static class Host
    {
        static readonly Dispatcher ui;
        public static readonly PlugIn PlugIn;

        static Host()
        {
            var ready = new ManualResetEventSlim();
            Dispatcher dispatcher = null;
            // Only locals here: the thread must not touch Host's statics while this constructor runs.
            var thread = new Thread(() =>
            {
                dispatcher = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.PushFrame(new DispatcherFrame());
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            ui = dispatcher;
            PlugIn = Run(() =>
            {
                var p = PlugIn.LoadPlugIn(typeof(FormaPlugin).Assembly);
                RhinoApp.RaiseInitialized();
                return p;
            });
        }

        /// <summary>Runs f on the UI thread and returns its result (Mono's Dispatcher.Invoke is not implemented).</summary>
        public static T Run<T>(Func<T> f)
        {
            T result = default;
            Exception error = null;
            var done = new ManualResetEventSlim();
            ui.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                try { result = f(); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            }));
            Assert.True(done.Wait(TimeSpan.FromSeconds(120)), "the UI thread did not answer");
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        public static void Run(Action a) => Run(() => { a(); return 0; });

        /// <summary>Waits until cond, checked on the UI thread, holds; the UI thread keeps pumping meanwhile.</summary>
        public static void WaitFor(Func<bool> cond, int seconds = 120)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!Run(cond))
            {
                Assert.True(DateTime.Now < end, "timed out waiting");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Signs the plug-in in through its refresh path: the shared sign-in object gets a refresh
        /// token that the sign-in stand-in issued, as after an earlier browser sign-in.
        /// </summary>
        public static void SignInPlugIn(string user = null)
        {
            var auth = typeof(FormaRhinoCore.FormaClient.Authenticator).GetField("forgeAuth", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var type = auth.GetType().BaseType;
            type.GetField("_token", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(auth, null);
            type.GetField("_refreshToken", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(auth, SignIn.Tokens(user).Refresh);
        }
    }
}
