/*
 * Enumerations for the plugin's map display mode, site element categories, layer selection modes
 * and display types.
 */
namespace FormaRhino;

public enum MapMode
{
    Satellite,
    Map,
    None
}

public enum Category
{
    Terrain,
    Buildings,
    Constraints,
    Property_boundaries,
    Roads,
    Rails,
    Site_limits,
    Vegetation,
    Zones,
    Parking,
    Generic,
}

public enum LayerSelectionMode
{
    Clear,
    ThisLayerOnly,
    NestedOnly,
    InheritGlobal,
}

public enum DisplayType
{
    None,
    UNSUPPORTED_Buildings,
    Generic,
    Vegetation,
    Constraints,
    Function
}
