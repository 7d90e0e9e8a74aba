/*
 * Describes a display option for the UI, built from a DisplayType, with equality based only on Id.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using FormaRhinoCore;

namespace FormaRhino;

public class UxItem
{
    public string Name { get; set; }
    public DisplayType Display { get; set; }
    public string Id { get; set; }

    /// <summary>
    /// Parameterless constructor for JSON deserialization.
    /// </summary>
    [JsonConstructor]
    public UxItem() { }

    public UxItem(DisplayType t)
    {
        Name = t.ToString();
        // Id is the lower-cased enum name, so Vegetation gives "vegetation"; Equals and
        // GetHashCode compare only this value.
        Id = t.ToString().ToLower();
        Display = t;
    }

    public override bool Equals(object obj)
    {
        var item = obj as UxItem;
        return item != null && Id == item.Id;
    }

    public override int GetHashCode()
    {
        return -737073652 + EqualityComparer<string>.Default.GetHashCode(Id);
    }
}
