/*
 * Holds the display state of one Category: shown or hidden, whether it can be baked, and a terrain
 * mode. Each setter raises change notifications through SetNotify, and the display name comes from
 * GetCategoryName.
 */
using System.ComponentModel;
using FormaRhinoCore;

namespace FormaRhino;

public class CategoryMeshData : NotifierBase
{
  public readonly Category Category; // To avoid confusion with External Type Names a lot of internal code uses 'Type'
  public string Name => GetCategoryName(Category);

  private bool show = true;
  public bool Show { get => show; set => SetNotify(ref show, value); }

  private bool canBake;
  public bool CanBake { get => canBake; set => SetNotify(ref canBake, value); }
  public bool IsTerrainItem => Category == Category.Terrain;

  private int terrainMode;

  public int TerrainMode
  {
    get => terrainMode;
    set => SetNotify(ref terrainMode, value);
  }

  public bool BakeRequested { get; }

  public CategoryMeshData(Category c)
  {
    Category = c;
  }

  public static string GetCategoryName(Category c)
  {

    switch (c)
    {
      case Category.Rails:
        return "Railroads";
      case Category.Parking:
        return "Surface parking";
      // Any other category uses its enum name with underscores turned into spaces, so a member
      // named Green_space would read "Green space".
      default:
        return c.ToString().Replace('_', ' ');
    }
  }
}
