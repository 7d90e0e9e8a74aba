/*
 * Keeps general user settings as one JSON string under the current user's registry key. The
 * constructor fills the object from any stored value, and every later property change rewrites the
 * whole JSON.
 */
using System.ComponentModel;
using FormaRhinoCore;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace FormaRhino;

public class GeneralSettings : NotifierBase
{
  public const string RegistryPath = @"HKEY_CURRENT_USER\Software\Autodesk\forma-rhino";
  public const string KeyName = "GeneralSettings";

  public GeneralSettings()
  {
    if (Registry.GetValue(RegistryPath, KeyName, null) is string settingsString)
      JsonConvert.PopulateObject(settingsString, this);
    // Subscribing after PopulateObject means loading stored values doesn't write them straight
    // back.
    PropertyChanged += SaveChanges;
  }

  private int terrainMode;

  public int TerrainMode
  {
    get => terrainMode;
    set => SetNotify(ref terrainMode, value);
  }

  /// <summary>
  /// JsonIgnore keeps this derived value out of the stored JSON.
  /// </summary>
  [JsonIgnore]
  public MapMode SelectedMapMode => (MapMode) TerrainMode;

  private void SaveChanges(object? sender, PropertyChangedEventArgs e)
  {
    var settingsString = JsonConvert.SerializeObject(this);
    Registry.SetValue(RegistryPath, KeyName, settingsString, RegistryValueKind.String);
  }
}
