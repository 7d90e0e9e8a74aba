/*
 * Registers the Forma plug-in to load at Rhino startup and keeps a static Instance for other code.
 * On load it hooks an assembly resolver, which shutdown removes. It also schedules one-time work
 * for when Rhino finishes initializing: a legacy install migration prompt and closing the main
 * panel. The main view model is saved as one JSON string in each document archive and restored
 * when that document is read. It can also report installed third-party plug-ins as JSON.
 */
using System;
using System.Collections.Generic;
using FormaRhinoCore;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.PlugIns;
using Newtonsoft.Json;
using Rhino.Commands;
using Rhino.Collections;

namespace FormaRhino
{
  public class FormaPlugin : PlugIn
  {
    public static FormaPlugin Instance { get; private set; }

    override public PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

    public FormaPlugin()
    {
      Instance = this;
    }

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
      AppDomain.CurrentDomain.AssemblyResolve += CustomAssemblyResolver.AssemblyResolveHandler;
      RhinoApp.WriteLine("Forma loaded. Write 'Forma' to open the main panel");
      // Errors from logging registration are swallowed, so a logging failure cannot stop the
      // plug-in from loading.
      try { Logging.Register(); } catch { }
      RhinoApp.Initialized += OnRhinoInitializedForMigration;
      RhinoApp.Initialized += CloseMainPanel;
      return base.OnLoad(ref errorMessage);
    }

    private void OnRhinoInitializedForMigration(object sender, EventArgs e)
    {
      // Unsubscribing first makes the migration prompt run only once per session.
      RhinoApp.Initialized -= OnRhinoInitializedForMigration;
      LegacyInstallMigration.TryPromptIfNeeded();
    }

    private void CloseMainPanel(object sender, EventArgs e)
    {
      ShowMainPanel.ClosePanel();
      RhinoApp.Initialized -= CloseMainPanel;
    }

    protected override void OnShutdown()
    {
      AppDomain.CurrentDomain.AssemblyResolve -= CustomAssemblyResolver.AssemblyResolveHandler;
      base.OnShutdown();
    }

    protected override bool ShouldCallWriteDocument(FileWriteOptions o)
    {
      return true;
    }

    protected override void WriteDocument(
      RhinoDoc doc,
      BinaryArchiveWriter archive,
      FileWriteOptions options)
    {
      archive.WriteString(JsonConvert.SerializeObject(MainVM.Instance));
      base.WriteDocument(doc, archive, options);
    }

    protected override void ReadDocument(
      RhinoDoc doc,
      BinaryArchiveReader archive,
      FileReadOptions options)
    {
      // Reads the one string that WriteDocument wrote first. A blank string skips restoring and
      // leaves the current view model as it is.
      string s = archive.ReadString();
      if (!string.IsNullOrWhiteSpace(s))
        MainVM.Instance.Restore(s);
      base.ReadDocument(doc, archive, options);
    }


    public class BasicPluginInfo
    {
      public string Name;
      public string Org;
      public string Location;
    }

    public static string GetInstalledPluginsReport()
    {
      var plugins = PlugIn.GetInstalledPlugIns();
      var pluginList = new List<BasicPluginInfo>();
      var homePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
      foreach (var pluginId in plugins.Keys)
      {
        if (pluginId == FormaPlugin.Instance.Id)
          continue;
        var info = PlugIn.GetPlugInInfo(pluginId);
        if (info.ShipsWithRhino)
          continue;
        var loc = info.FileName;
        // Paths under the user profile are shortened, so <home>\Plugins\x.rhp becomes
        // %userprofile%\Plugins\x.rhp.
        if (loc.StartsWith(homePath))
          loc = "%userprofile%" + loc.Substring(homePath.Length);
        var pluginInfo = new BasicPluginInfo
        {
          Name = info.Name,
          Location = loc,
          Org = info.Organization,
        };
        pluginList.Add(pluginInfo);
      }

      // Returns null rather than an empty JSON array when only Forma itself or plug-ins that ship
      // with Rhino are installed.
      if (pluginList.Count > 0)
        return JsonConvert.SerializeObject(pluginList);
      return null;
    }
  }
}
