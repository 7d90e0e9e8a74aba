/*
 * Drives the plug-in's view model through xUnit facts on project URLs, sign-in and log-out, update
 * checks, notifications, saving and reopening a document, start-up in a separate host process, and
 * site-block move tracking. Each fact gets MainVM.Instance and reads or changes it inside
 * Host.Run. After any change that starts a proposal refresh, a fact polls Host.WaitFor until
 * TaskIsRunning clears. Private fields and methods are reached by reflection with the Internal
 * flags, so renaming them breaks these facts at run time, not at compile time. State left by
 * earlier facts can remain, so some facts reset it before they assert.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using FormaRhino;
using FormaRhinoCore;
using Rhino;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Runtime.Notifications;
using Xunit;

namespace FormaTests
{
    /// <summary>The plug-in's jobs around the view model: project URL, sign-in, updates, notifications, saved state, start-up.</summary>
    public class SessionTests
    {
        /// <summary>
        /// Project URL without a proposal id; ExampleUrl adds the id of the first listed proposal,
        /// so the two differ only in the last path segment.
        /// </summary>
        const string Project = "https://app.autodeskforma.eu/designmode/pro_example/";
        const string ExampleUrl = Project + "example-proposal";
        const string LogoutUrl = "https://developer.api.autodesk.com/authentication/v2/logout";
        /// <summary>
        /// Covers both instance and static non-public members, so one flag set serves Call,
        /// ProjectOf and static lookups such as forgeAuth, codeVerifier and LoginFailed.
        /// </summary>
        const BindingFlags Internal = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Signs in first and passes user through, null included, so that the first URL set
        /// afterwards can fetch proposals.
        /// </summary>
        static MainVM SignedInVm(string user = null)
        {
            Host.SignInPlugIn(user);
            return Host.Run(() => MainVM.Instance);
        }

        /// <summary>Sets the URL as the panel's text box does and waits for the proposal refresh it starts.</summary>
        static void SetUrl(MainVM vm, string url)
        {
            Host.Run(() => vm.Url = url);
            // Setting Url starts a refresh in the background; without this wait, the assertions
            // that follow would race the proposal list.
            Host.WaitFor(() => !vm.TaskIsRunning);
        }

        /// <summary>
        /// Looks the method up by name only. GetMethod throws AmbiguousMatchException when there
        /// are overloads, and returns null when the name is not found, so Invoke then fails.
        /// Exceptions raised inside the method arrive wrapped in TargetInvocationException.
        /// </summary>
        static object Call(object o, string method, params object[] args) => o.GetType().GetMethod(method, Internal).Invoke(o, args);

        /// <summary>
        /// Reads the view model's private Project field; the lookup goes by string, so this class's
        /// Project constant does not clash with it.
        /// </summary>
        static ProjectData ProjectOf(MainVM vm) => (ProjectData)typeof(MainVM).GetField("Project", Internal).GetValue(vm);

        /// <summary>Waits until the browser stand-in (stubs/browser.sh) was asked to open url.</summary>
        static void WaitForBrowser(string url)
        {
            var log = Environment.GetEnvironmentVariable("FORMA_BROWSER_LOG");
            // Each line of the log must equal url exactly. Deleting the log afterwards means a
            // later wait for the same URL only sees a new request.
            Host.WaitFor(() => File.Exists(log) && File.ReadAllLines(log).Contains(url), 10);
            File.Delete(log);
        }

        [Fact]
        public void ProjectUrlListsTheProposalsAndKeepsTheSelectedOne()
        {
            var vm = SignedInVm();
            // A proposal id that the project lacks still lists the project's proposals but selects
            // none, so no task can run until one is picked.
            SetUrl(vm, Project + "no-such-proposal");
            Host.Run(() =>
            {
                Assert.Equal("Example site", vm.ProjectName);
                Assert.Equal(new[] { "example-proposal", "variant-proposal" }, vm.Proposals.Select(p => p.Id));
                Assert.Null(vm.SelectedProposal);
                Assert.False(vm.CanRunTask);
                // Picking a proposal by hand writes its id into the private project data and
                // enables the rest of the panel.
                vm.SelectedProposal = vm.Proposals[0];
                Assert.Equal("example-proposal", ProjectOf(vm).ProposalId);
                Assert.True(vm.EnableSubInterface);
                Assert.True(vm.CanRunTask);
            });
            // A URL whose last segment names a listed proposal selects that proposal.
            SetUrl(vm, ExampleUrl);
            Host.Run(() => Assert.Equal("example-proposal", vm.SelectedProposal?.Id));
            // A host outside the service's regions is not a project URL.
            SetUrl(vm, "https://example.com/designmode/pro_example/example-proposal");
            Host.Run(() =>
            {
                Assert.Empty(vm.Proposals);
                Assert.Null(vm.SelectedProposal);
                Assert.Null(vm.ProjectName);
            });
        }

        [Fact]
        public void SignInRecordsTheUserAndLogOutMakesTheNextCallSignInAgain()
        {
            var vm = Host.Run(() => MainVM.Instance);
            // Signs in, sets the URL and polls UserLoggedIn with timeout 20, because the flag is
            // set in the background after the refresh.
            void SignIn()
            {
                Host.SignInPlugIn();
                SetUrl(vm, ExampleUrl);
                Host.WaitFor(() => vm.UserLoggedIn, 20);
                Assert.Equal("ada@example.com", vm.UserId);
            }
            SignIn();
            // LogOut is private, so it is called through reflection; the request it opens shows up
            // in the browser log.
            Host.Run(() => Call(vm, "LogOut"));
            WaitForBrowser(LogoutUrl);
            Assert.False(vm.UserLoggedIn);
            // The next call that needs a token starts the browser sign-in, which cannot open a browser here.
            Assert.Throws<Win32Exception>(() => new FormaRhinoCore.FormaClient.Authenticator().GetAccessToken());
            // So does a refresh token that the server rejects, and each sign-in makes a new PKCE verifier.
            var auth = typeof(FormaRhinoCore.FormaClient.Authenticator).GetField("forgeAuth", Internal).GetValue(null);
            void Set(string field, object value) => auth.GetType().BaseType.GetField(field, Internal).SetValue(auth, value);
            var verifier = auth.GetType().GetField("codeVerifier", Internal);
            // Kept so the assertion below can show that the fallback browser sign-in made a
            // different verifier.
            var firstVerifier = verifier.GetValue(null);
            Set("_refreshToken", "not-issued");
            Assert.Throws<Win32Exception>(() => new FormaRhinoCore.FormaClient.Authenticator().GetAccessToken());
            Assert.NotEqual(firstVerifier, verifier.GetValue(null));
            // A profile request that the user-profile host refuses gives no profile.
            Set("_token", "not-issued");
            // An expiry one hour ahead keeps the token from counting as expired, so the profile
            // request uses it as it stands.
            Set("_expiry", DateTime.Now.AddHours(1));
            // Because GetUserInfo is invoked by reflection, its HttpRequestException arrives as
            // the inner exception of TargetInvocationException.
            var refused = Assert.Throws<TargetInvocationException>(() => auth.GetType().GetMethod("GetUserInfo").Invoke(auth, null));
            Assert.IsType<System.Net.Http.HttpRequestException>(refused.InnerException);
            Assert.False(vm.UserLoggedIn);
            // Signing in again sets the URL and loads proposals, which gives the LoginFailed step
            // below something to clear.
            SignIn();

            // A timed-out sign-in raises LoginFailed; the view model then clears the URL.
            var loginFailed = typeof(MainVM).Assembly.GetType("Autodesk.DataExchange.Authentication.ForgeAuthentication").GetField("LoginFailed", Internal);
            ((Action)loginFailed.GetValue(null))();
            Host.WaitFor(() => vm.Url == null && vm.Proposals.Count == 0 && vm.ProjectName == null);
        }

        [Fact]
        public void UpdateCheckFlagsAvailableAndMandatoryUpdatesAndReportsFailures()
        {
            // No check is started here; the flags are read as the view model already holds them.
            var vm = Host.Run(() => MainVM.Instance);
            // The seed's latest version is 1.1.0, above the plug-in's 1.0.0.
            var update = Host.Run(() =>
            {
                Assert.True(vm.HasUpdates);
                Assert.Equal("1.1.0", vm.NewVersion);
                Assert.False(vm.HasMandatoryUpdate);
                return NotificationCenter.Notifications.Last(n => n.Title == "Forma Update Available");
            });
            // Confirming the host notification opens the download page from InstallDistribution,
            // which the browser log then shows.
            Host.Run(() => update.ButtonClicked(ButtonType.Confirm));
            WaitForBrowser(InstallDistribution.Food4RhinoAppUrl);

            // The private version field is swapped for the checks below and restored in finally,
            // so later facts see the real version.
            var version = typeof(MainVM).GetField("version", Internal);
            var own = version.GetValue(vm);
            Host.Run(() =>
            {
                // The panel shows reported errors as notifications.
                Logging.RegisterShowErrorToUserAction((title, message, status) => vm.AddErrorNotification(title + ": " + message, status));
                try
                {
                    // Below the seed's minimum version 0.9.0.
                    version.SetValue(vm, new Version(0, 8, 0, 0));
                    // CheckForUpdates is a private method on the model that updates the view model
                    // passed to it, so Call invokes it directly.
                    Call(vm.Model, "CheckForUpdates", vm);
                    // A mandatory update disables the rest of the panel.
                    Assert.True(vm.HasMandatoryUpdate);
                    Assert.False(vm.EnableSubInterface);
                    Assert.Contains(NotificationCenter.Notifications, n => n.Title == "Mandatory Forma Plug-in Update Available");
                    // A check that fails (here: no version to send) is reported, not thrown.
                    version.SetValue(vm, null);
                    Call(vm.Model, "CheckForUpdates", vm);
                }
                finally
                {
                    version.SetValue(vm, own);
                    // Restoring the version does not re-run the check, so the mandatory flag is
                    // cleared by hand to keep the panel enabled for later facts.
                    vm.HasMandatoryUpdate = false;
                }
            });
            // Runs in a separate Host.Run, after the block above has finished.
            Host.Run(() => Assert.Contains(vm.Notifications, n => n.IsError && n.Body.StartsWith("Update Check Failed")));
        }

        [Fact]
        public void NotificationsShowDismissHideAndClear()
        {
            var vm = Host.Run(() => MainVM.Instance);
            // Another task clears the errors left over.
            Host.Run(() => { vm.Url = null; Call(vm, "RefreshProposals"); });
            Host.Run(() =>
            {
                // Info notifications left by earlier tests would take the next hide ticks.
                foreach (var n in vm.Notifications)
                    n.IsVisible = false;
                vm.AddNotification("Note", "First note");
                vm.AddNotification("Note", "Second note");
                // The error body turns out as "Went wrong", so the leading ": ", an empty title
                // and its separator, is dropped from ": Went wrong".
                vm.AddErrorNotification(": Went wrong", null);
            });
            var (first, second, error) = Host.Run(() => (vm.Notifications.Single(n => n.Body == "First note"),
                vm.Notifications.Single(n => n.Body == "Second note"), vm.Notifications.Single(n => n.Body == "Went wrong")));
            // Finds the host notification by message; SingleOrDefault gives null once it has been
            // removed and throws if two share a message.
            Notification Of(FormaNotification n) => NotificationCenter.Notifications.SingleOrDefault(h => h.Message == n.Body);
            Host.Run(() =>
            {
                Assert.True(vm.HasNotifications);
                Assert.True(error.IsError);
                Assert.Equal(Notification.Severity.Error, Of(error).SeverityLevel);
                // The host notification's Dismiss button removes its own notification.
                second.Show();
                Of(second).ButtonClicked(ButtonType.Confirm);
            });
            Host.Run(() =>
            {
                Assert.DoesNotContain(second, vm.Notifications);
                Assert.Null(Of(second));
                Assert.Contains(first, vm.Notifications);
            });

            // One info notification hides per 8-second tick; errors stay.
            Host.WaitFor(() => !first.IsVisible, 12);
            Host.Run(() => Assert.True(error.IsVisible && vm.HasNotifications));
            // A refresh clears errors, which the cleanup at the start of this fact also relies on.
            Host.Run(() => Call(vm, "RefreshProposals"));
            Host.Run(() =>
            {
                Assert.DoesNotContain(error, vm.Notifications);
                Assert.Null(Of(error));
                Assert.False(vm.HasNotifications);
            });
        }

        [Fact]
        public void ForbiddenProjectGivesNoAccessNotificationWhoseButtonLogsOut()
        {
            // Signs in as usr_bob, whom the project refuses, so the proposal fetch ends in the
            // no-access error notification.
            var vm = SignedInVm("usr_bob");
            SetUrl(vm, ExampleUrl);
            Host.WaitFor(() => vm.UserLoggedIn, 20);
            var notification = Host.Run(() => vm.Notifications.Single(n => n.Title == "No access to this Forma data"));
            Assert.True(notification.IsError);
            // Matches the host notification by both title and body, since the panel's notification
            // holds no reference to it.
            bool OnHost(Notification h) => h.Title == notification.Title && h.Message == notification.Body;
            Assert.Contains(NotificationCenter.Notifications, OnHost);
            // Show on this notification acts as its button: it logs out and removes the
            // notification from both lists.
            Host.Run(() => notification.Show());
            WaitForBrowser(LogoutUrl);
            Host.Run(() =>
            {
                Assert.False(vm.UserLoggedIn);
                Assert.DoesNotContain(notification, vm.Notifications);
                Assert.DoesNotContain(NotificationCenter.Notifications, OnHost);
            });
        }

        [Fact]
        public void SavedDocumentBringsBackTheViewModelWithoutRefreshing()
        {
            var vm = SignedInVm();
            SetUrl(vm, ExampleUrl);
            Host.Run(() =>
            {
                var layer = vm.Layers.Single(l => l.Name == "Default");
                layer.IsChecked = true;
                // Both the check and the category are changed from their defaults, so the reopened
                // document shows that both were saved.
                layer.Category = new UxItem(DisplayType.Vegetation);
            });
            var path = Path.GetTempFileName();
            Host.Run(() => RhinoDoc.ActiveDoc.Write3dmFile(path, new FileWriteOptions()));
            // A new document resets Url to null, so the values checked after reopening can only
            // come from the file.
            Host.Run(() => RhinoDoc.New(null));
            Host.Run(() => Assert.Null(vm.Url));

            Host.Run(() =>
            {
                // Opening restores the state within this same Host.Run, with no refresh task: URL,
                // proposals, selection and layer settings all come back from the file.
                RhinoDoc.Open(path, out _);
                Assert.False(vm.TaskIsRunning);
                Assert.Equal(ExampleUrl, vm.Url);
                Assert.Equal("Example site", vm.ProjectName);
                Assert.Equal("example-proposal", vm.SelectedProposal.Id);
                Assert.Equal(new[] { "example-proposal", "variant-proposal" }, vm.Proposals.Select(p => p.Id));
                Assert.Equal("example-proposal", ProjectOf(vm).ProposalId);
                var layer = vm.Layers.Single(l => l.Name == "Default");
                Assert.True(layer.IsChecked);
                // The category set from DisplayType.Vegetation is saved and read back with id
                // "vegetation".
                Assert.Equal("vegetation", layer.Category.Id);
                // A URL typed afterwards refreshes again.
                vm.Url = ExampleUrl;
                Assert.True(vm.TaskIsRunning);
            });
            Host.WaitFor(() => !vm.TaskIsRunning);
            File.Delete(path);
        }

        [Fact]
        public void HostProgramLoadsThePlugInAndOpensThePanel()
        {
            // Five levels up from the test output folder is taken as the root that holds both the
            // host build and the plug-in build.
            var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
            var host = Process.Start(new ProcessStartInfo("mono", "examples/FormaHost/bin/Debug/net48/FormaHost.exe FormaRhino/src/bin/Debug/net48/FormaRhino.dll")
            { WorkingDirectory = root, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
            host.StandardInput.WriteLine("Forma");
            // Closing input after the one command ends what the host can read, so it can exit and
            // WaitForExit can succeed.
            host.StandardInput.Close();
            var output = host.StandardOutput.ReadToEnd() + host.StandardError.ReadToEnd();
            Assert.True(host.WaitForExit(30000));
            // The legacy-install check on Initialized finds nothing outside the old install folders.
            Assert.Equal("Forma loaded. Write 'Forma' to open the main panel\nForma: Opened main panel\n", output);
            Assert.NotNull(Host.PlugIn);
            Assert.DoesNotContain(NotificationCenter.Notifications, n => n.Title == "Install Forma from Food4Rhino" || n.Title == "Remove previous Forma install");
            // AssemblyResolve is an event, so its backing delegate is read from the private field
            // to list the handlers; one of them must be declared in CustomAssemblyResolver.
            var resolve = (Delegate)typeof(AppDomain).GetField("AssemblyResolve", Internal).GetValue(AppDomain.CurrentDomain);
            Assert.Contains(resolve.GetInvocationList(), d => d.Method.DeclaringType == typeof(CustomAssemblyResolver));

            // The double-install notice: "Remind me later" keeps it for a later start-up; an uninstaller that
            // cannot be started is reported on the command line.
            const string User = @"HKEY_CURRENT_USER\Software\Autodesk\forma-rhino", Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{A82FBA74-5FB7-4CC2-834E-4060C2F4DBB2}";
            // A static handler on an internal type, invoked with a button value just as the host
            // notification would pass it.
            var button = typeof(FormaPlugin).Assembly.GetType("FormaRhino.LegacyInstallMigration").GetMethod("OnDoubleInstallButton", Internal);
            Microsoft.Win32.Registry.SetValue(User, "legacyInstallMigrationDismissed", "0");
            button.Invoke(null, new object[] { ButtonType.Cancel });
            Assert.Equal("0", Microsoft.Win32.Registry.GetValue(User, "legacyInstallMigrationDismissed", null));
            // A per-machine uninstall entry that points at a program which does not exist makes
            // the Confirm path fail when it starts the uninstaller.
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Uninstall))
                key.SetValue("UninstallString", "\"/nonexistent/unins000.exe\" /SILENT");
            try
            {
                button.Invoke(null, new object[] { ButtonType.Confirm });
            }
            finally
            {
                // Deleted in finally, so the uninstall entry does not outlive this fact even if
                // the handler throws.
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(Uninstall);
            }
            // A failed uninstall, like Cancel, leaves the dismissed flag at "0".
            Assert.Equal("0", Microsoft.Win32.Registry.GetValue(User, "legacyInstallMigrationDismissed", null));
        }

        [Fact]
        public void MovingTheSiteBlockReportsOncePerBurstOfMoves()
        {
            var vm = SignedInVm();
            Host.Run(() => RhinoDoc.New(null));
            SetUrl(vm, ExampleUrl);
            Host.WaitFor(() => vm.UserLoggedIn, 20);
            var block = Host.Run(() =>
            {
                var doc = RhinoDoc.ActiveDoc;
                // An empty block definition named FormaSiteBoundary, with one instance at the
                // origin, is the block whose moves are tracked.
                int index = doc.InstanceDefinitions.Add("FormaSiteBoundary", "", Point3d.Origin, new GeometryBase[0], null);
                return doc.Objects.AddInstanceObject(index, Transform.Identity, null);
            });
            // Counts only move events tracked for usr_ada, so events from other facts or users do
            // not change the count.
            int Reported() => Segment.Analytics.Client.Tracked.Count(t => t.EventName == "rhino: site-block-moved" && t.UserId == "usr_ada");
            int before = Reported();
            Host.Run(() =>
            {
                // Three moves in quick succession make one burst.
                for (int i = 0; i < 3; i++)
                    RhinoDoc.ActiveDoc.Objects.Transform(block, Transform.Translation(new Vector3d(1, 0, 0)), true);
            });
            Host.WaitFor(() => Reported() > before, 10);
            // Waits 1500 ms after the first report so that any further report from the same burst
            // would be counted; exactly one is expected.
            Thread.Sleep(1500);
            Assert.Equal(before + 1, Reported());
        }
    }
}
