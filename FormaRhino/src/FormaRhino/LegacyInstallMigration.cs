/*
 * Checks how the running plugin was installed and posts at most one Rhino notification per call. A
 * Package Manager install that still has files from the older installer gets the uninstall
 * warning. Failing that, a plugin loaded from the legacy program-data location gets a nudge toward
 * Food4Rhino. Each notice is silenced for the current user by a "1" string stored under
 * UserRegistryRoot. That value is written by the button handlers, or by the uninstaller launch
 * once a process has been started.
 */
using System;
using System.Diagnostics;
using System.IO;
using FormaRhinoCore;
using Microsoft.Win32;
using Rhino;
using Rhino.PlugIns;
using Rhino.Runtime.Notifications;

namespace FormaRhino
{
    /// <summary>
    /// Detects pre-Food4Rhino (InnoSetup) installs and nudges users toward
    /// Rhino Package Manager when an old one is still present.
    /// </summary>
    internal static class LegacyInstallMigration
    {
        /// <summary>
        /// Fills the second slot of RhinoPlugInsRegistryFormat when looking up the plug-in path
        /// registered for this plugin.
        /// </summary>
        public const string PluginGuid = "1BA11330-F53E-408B-9942-EED8E1916406";

        /// <summary>
        /// Value names under UserRegistryRoot; a notice stays suppressed once its value holds the
        /// string "1".
        /// </summary>
        private const string DoubleInstallDismissedValue = "legacyInstallMigrationDismissed";
        private const string Food4RhinoNudgeDismissedValue = "legacyFood4RhinoNudgeDismissed";

        /// <summary>
        /// Full path including the hive name, as Registry.GetValue expects, unlike the
        /// hive-relative RhinoPlugInsRegistryFormat.
        /// </summary>
        private const string InnoUninstallKey =
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{A82FBA74-5FB7-4CC2-834E-4060C2F4DBB2}";

        private const string UserRegistryRoot = @"HKEY_CURRENT_USER\Software\Autodesk\forma-rhino";

        /// <summary>
        /// Filled with the Rhino major version and PluginGuid, so major 8 gives
        /// SOFTWARE\McNeel\Rhinoceros\8.0\Plug-Ins\ followed by the GUID, opened under
        /// HKEY_LOCAL_MACHINE.
        /// </summary>
        private const string RhinoPlugInsRegistryFormat = @"SOFTWARE\McNeel\Rhinoceros\{0}.0\Plug-Ins\{1}";

        private static void ShowDoubleInstallNotification()
        {
            Notification notification = new Notification()
            {
                Title = "Remove previous Forma install",
                Message =
                    "Forma is installed from Package Manager, but files from the older Forma installer are still on this computer. " +
                    "Remove the old version to avoid loading two copies. Use Uninstall below, or remove \"Forma Plug-in for Rhino\" in Windows Settings → Apps.",
                Description = "Legacy installer detected alongside Package Manager.",
                SeverityLevel = Notification.Severity.Warning,
                ConfirmButtonTitle = "Uninstall old version",
                CancelButtonTitle = "Remind me later",
                ButtonClicked = OnDoubleInstallButton,
            };

            NotificationCenter.Notifications.Add(notification);
        }

        private static void OnDoubleInstallButton(ButtonType button)
        {
            // Confirm does not mark the notice dismissed here; TryLaunchLegacyUninstaller does
            // that only after it starts a process, so a missing uninstaller leaves the warning to
            // reappear.
            if (button == ButtonType.Confirm)
            {
                // A declined elevation prompt or a missing uninstaller is reported to the command
                // line instead of escaping into the host.
                try
                {
                    TryLaunchLegacyUninstaller();
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"Forma: could not start the legacy uninstaller ({ex.Message}).");
                }
                return;
            }

            // "Remind me later" (Cancel) shows the notice again on a later startup; any other
            // button suppresses it.
            if (button != ButtonType.Cancel)
                MarkDismissed(DoubleInstallDismissedValue);
        }

        private static void ShowFood4RhinoNudgeNotification()
        {
            Notification notification = new Notification()
            {
                Title = "Install Forma from Food4Rhino",
                Message =
                    "This copy of Forma was installed with the retired Forma installer. Install and update Forma from Food4Rhino (Rhino Package Manager) so you receive future versions. " +
                    "Loose .rhp installs are not supported—use Food4Rhino or uninstall the old installer first.",
                Description = "Switch to Food4Rhino for updates.",
                SeverityLevel = Notification.Severity.Informational,
                ConfirmButtonTitle = "Open Food4Rhino",
                CancelButtonTitle = "Dismiss",
                ButtonClicked = OnFood4RhinoNudgeButton,
            };

            NotificationCenter.Notifications.Add(notification);
        }

        private static void OnFood4RhinoNudgeButton(ButtonType button)
        {
            if (button == ButtonType.Confirm)
            {
                // Confirm opens the store page, and then both buttons fall through to the
                // dismissal below, so any click suppresses this nudge for good.
                Utils.ShellExecuteUrl(InstallDistribution.Food4RhinoAppUrl);
            }

            MarkDismissed(Food4RhinoNudgeDismissedValue);
        }

        internal static void TryPromptIfNeeded()
        {
            try
            {
                FormaPlugin? p = FormaPlugin.Instance;
                if (p == null)
                {
                    return;
                }

                string? pluginPath = PlugIn.GetPlugInInfo(p.Id).FileName;
                bool packageManager = InstallDistribution.IsPackageManagerInstall(pluginPath);
                bool loosePath = InstallDistribution.IsLegacyProgramDataPath(pluginPath);

                // The double-install warning takes priority, and the return keeps both notices
                // from appearing together. The file and registry probe runs only when the earlier
                // conditions already hold.
                if (packageManager && !IsDismissed(DoubleInstallDismissedValue)
                    && LegacyInstallStillPresent(RhinoApp.Version.Major))
                {
                    ShowDoubleInstallNotification();
                    return;
                }

                if (loosePath && !IsDismissed(Food4RhinoNudgeDismissedValue))
                {
                    ShowFood4RhinoNudgeNotification();
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine(
                    $"Forma: could not check for legacy install ({ex.Message}).");
            }
        }

        private static bool IsDismissed(string registryValueName)
        {
            object? raw = Registry.GetValue(UserRegistryRoot, registryValueName, null);
            // A missing key or value yields null, and a non-string value also fails the pattern,
            // so only the exact string "1" counts as dismissed.
            return raw is string s && s == "1";
        }

        private static void MarkDismissed(string registryValueName)
        {
            // Registry.SetValue creates the forma-rhino key if it does not exist yet.
            Registry.SetValue(UserRegistryRoot, registryValueName, "1", RegistryValueKind.String);
        }

        private static bool LegacyInstallStillPresent(int rhinoMajor)
        {
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Rhino 8 and later map to the Rhino8 folder and anything older to Rhino7; major 7
            // gives the Autodesk\forma-rhino\Rhino7 folder under the common application data
            // folder.
            string legacyDir = Path.Combine(
                common,
                "Autodesk",
                "forma-rhino",
                rhinoMajor >= 8 ? "Rhino8" : "Rhino7");

            if (File.Exists(Path.Combine(legacyDir, "FormaRhino.rhp")))
            {
                return true;
            }

            // Falls back to the file name Rhino has registered for the plugin, applying the same
            // legacy-location test used for the running plugin.
            string? legacyRegistryPath = GetLegacyRegistryPluginPath(rhinoMajor);
            return InstallDistribution.IsLegacyProgramDataPath(legacyRegistryPath);
        }

        private static string? GetLegacyRegistryPluginPath(int rhinoMajor)
        {
            string subKey = string.Format(RhinoPlugInsRegistryFormat, rhinoMajor, PluginGuid);
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(subKey);
            // Returns null when the key is absent or the FileName value is not a string.
            return key?.GetValue("FileName") as string;
        }

        internal static bool TryLaunchLegacyUninstaller()
        {
            string? commandLine = Registry.GetValue(InnoUninstallKey, "UninstallString", null) as string;
            if (string.IsNullOrWhiteSpace(commandLine))
            {
                RhinoApp.WriteLine(
                    "Forma: legacy uninstaller not found. Remove \"Forma Plug-in for Rhino\" from Windows Settings → Apps.");
                return false;
            }

            commandLine = commandLine.Trim();
            // A quoted command is split into program and arguments. For "unins.exe" /x, end is 10,
            // fileName is unins.exe and arguments is /x. With no closing quote (end is -1) or
            // empty quotes (end is 1), the whole string is launched below.
            if (commandLine.StartsWith("\"", StringComparison.Ordinal))
            {
                int end = commandLine.IndexOf('"', 1);
                if (end > 1)
                {
                    string fileName = commandLine.Substring(1, end - 1);
                    string arguments = commandLine.Length > end + 1
                        ? commandLine.Substring(end + 1).Trim()
                        : string.Empty;

                    // Shell execution lets the operating system handle elevation. A declined
                    // prompt makes Process.Start throw, which reaches the caller's catch before
                    // MarkDismissed runs.
                    Process.Start(new ProcessStartInfo(fileName, arguments)
                    {
                        UseShellExecute = true,
                    });
                    MarkDismissed(DoubleInstallDismissedValue);
                    return true;
                }
            }

            // The unquoted command line is passed whole as the file name, without separating any
            // arguments.
            Process.Start(new ProcessStartInfo(commandLine)
            {
                UseShellExecute = true,
            });
            MarkDismissed(DoubleInstallDismissedValue);
            return true;
        }
    }
}
