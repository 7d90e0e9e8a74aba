using System;

namespace FormaRhino;

/// <summary>
/// Constants and helpers for detecting how the plugin was installed so behavior
/// (like updates) can be routed through the correct install mechanism.
/// </summary>
public static class InstallDistribution
{
    /// <summary>Rhino package manager (YAK) name for the Forma plug-in.</summary>
    public const string YakPackageName = "forma-rhino";

    /// <summary>Food4Rhino download URL used for full installs and creator bundles.</summary>
    public const string Food4RhinoAppUrl = "https://www.food4rhino.com/en/app/forma-plug-in-for-rhino";

    /// <summary>Legacy hand-placed install location marker.</summary>
    public const string LegacyProgramDataMarker = @"\Autodesk\forma-rhino\";

    /// <summary>Substring present when the plug-in is loaded from the Rhino package directory.</summary>
    public const string PackageManagerPathMarker = @"\McNeel\Rhinoceros\packages\";

    /// <summary>
    /// True when the loaded plug-in file lives under a Rhino package manager directory.
    /// </summary>
    public static bool IsPackageManagerInstall(string pluginFilePath)
    {
        // An empty or missing path counts as not installed by the package manager.
        if (string.IsNullOrWhiteSpace(pluginFilePath))
            return false;

        // Matched anywhere in the path, ignoring case, with Windows backslash separators only.
        return pluginFilePath.IndexOf(PackageManagerPathMarker, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>True for the legacy Autodesk ProgramData layout.</summary>
    public static bool IsLegacyProgramDataPath(string path)
    {
        // An empty or missing path is never treated as the legacy layout.
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // Only backslash-separated paths match this marker.
        return path.IndexOf(LegacyProgramDataMarker, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// URL users should open when they need a fresh install.
    /// All install paths route through Food4Rhino; the parameter is not used.
    /// </summary>
    public static string GetUpdateDownloadUrl(string pluginFilePath = null) => Food4RhinoAppUrl;
}
