/*
 * Turns GeoJSON text into a FeatureCollection of features, each with geometry and properties, by
 * deserializing with case-insensitive property names and four custom converters registered on one
 * shared options instance. GeometryConverter reads each geometry object whole, picks a branch from
 * its "type" string and deserializes the "coordinates" element again with the same options, so the
 * point converters handle every vertex. Polygon and MultiPolygon vertices become Point3D with an
 * optional Z, while LineString vertices become Point2D. A stroke may be an object or a bare color
 * string. The converters only read: serializing these types with these options throws
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using FormaTypes;

namespace Forma.GeoJson
{
    public class StrokeProperties
    {
        public string Color { get; set; }
        public double? LineWidth { get; set; }
    }

    public class Properties
    {
        public double Height { get; set; }
        public double Elevation { get; set; }
        public double? LineWidth { get; set; }
        public StrokeProperties Stroke { get; set; }
    }

    /// <summary>
    /// GeometryConverter sets at most one of these lists, chosen by the "type" member; an unknown
    /// type or missing "type" or "coordinates" leaves all three null.
    /// </summary>
    public class Geometry
    {
        // Polygon
        public List<List<Point3D>> Coordinates { get; set; }

        // MultiPolygon
        public List<List<List<Point3D>>> MultiPolygonCoordinates { get; set; }

        // LineString — 2D [x, y] vertices; a Z component is not kept
        public List<Point2D> LineStringCoordinates { get; set; }
    }

    public class Feature
    {
        /// <summary>
        /// Feature identifier, matched against a representation's selection.
        /// </summary>
        public string Id { get; set; }
        public Geometry Geometry { get; set; }
        public Properties Properties { get; set; }
    }

    public class FeatureCollection
    {
        public List<Feature> Features { get; set; }
    }

    public static class GeoJsonParser
    {
        /// <summary>
        /// These same options are passed into the nested Deserialize calls in GeometryConverter,
        /// which is how the point converters reach vertices inside geometry.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters =
            {
                new Point3DConverter(),
                new Point2DConverter(),
                new StrokePropertiesConverter(),
                new GeometryConverter()
            }
        };
        
        /// <summary>
        /// A JSON literal null yields null, and malformed JSON throws from the serializer.
        /// </summary>
        public static FeatureCollection Parse(string json)
        {
            return JsonSerializer.Deserialize<FeatureCollection>(json, Options);
        }
        
        private class Point3DConverter : JsonConverter<Point3D>
        {
            public override Point3D Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                var result = new Point3D();

                // Any token other than an array leaves the point with no coordinates assigned.
                if (reader.TokenType == JsonTokenType.StartArray)
                {
                    reader.Read();
                    result.X = reader.GetDouble();
                    reader.Read();
                    result.Y = reader.GetDouble();
                    // After this read the reader sits on a third component or on the array's end.
                    // For [1, 2, 3] this gives X=1, Y=2, Z=3 and ends on EndArray; for [1, 2] Z
                    // stays unset and the reader is already on EndArray.
                    reader.Read();

                    // optional Z
                    if (reader.TokenType == JsonTokenType.Number)
                    {
                        if (reader.TryGetDouble(out double toReturn)) result.Z = toReturn;
                        reader.Read();
                    }
                }

                return result;
            }

            public override void Write(Utf8JsonWriter writer, Point3D value, JsonSerializerOptions options)
            {
                throw new NotSupportedException();
            }
        }

        private class Point2DConverter : JsonConverter<Point2D>
        {
            public override Point2D Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                var result = new Point2D();

                if (reader.TokenType == JsonTokenType.StartArray)
                {
                    reader.Read();
                    result.X = reader.GetDouble();
                    reader.Read();
                    result.Y = reader.GetDouble();
                    // Components after X and Y, such as Z, are skipped so that the reader ends on
                    // the EndArray, as the serializer expects.
                    reader.Read();
                    while (reader.TokenType != JsonTokenType.EndArray)
                        reader.Read();
                }

                return result;
            }

            public override void Write(Utf8JsonWriter writer, Point2D value, JsonSerializerOptions options)
            {
                throw new NotSupportedException();
            }
        }

        private class StrokePropertiesConverter : JsonConverter<StrokeProperties>
        {
            public override StrokeProperties Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                var result = new StrokeProperties();

                // For "stroke": "red" the result has Color "red" and LineWidth null; for an object
                // the color and width are read from it.
                switch (reader.TokenType)
                {
                    case JsonTokenType.StartObject:
                        // ParseValue consumes the whole object and leaves the reader on its
                        // closing token, as the serializer expects after a converter returns.
                        var el = JsonDocument.ParseValue(ref reader).RootElement;
                        // These lookups use exact, case-sensitive names, unlike the
                        // case-insensitive options used elsewhere; a lineWidth that is not a
                        // number leaves LineWidth null.
                        if (el.TryGetProperty("color", out var colorEl))
                            result.Color = colorEl.GetString();
                        if (el.TryGetProperty("lineWidth", out var lwEl) && lwEl.TryGetDouble(out double lw))
                            result.LineWidth = lw;
                        break;

                    case JsonTokenType.String:
                        result.Color = reader.GetString();
                        break;

                    default:
                        // Any other token, such as a JSON null or a number, gives a null Stroke.
                        return null;
                }

                return result;
            }

            public override void Write(Utf8JsonWriter writer, StrokeProperties value, JsonSerializerOptions options)
            {
                throw new NotSupportedException();
            }
        }

        private class GeometryConverter : JsonConverter<Geometry>
        {
            public override Geometry Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                // Reading the whole object first lets "type" and "coordinates" appear in either
                // order.
                var root = JsonDocument.ParseValue(ref reader).RootElement;
                if (root.ValueKind == JsonValueKind.Undefined)
                    return null;

                var geometry = new Geometry();
                
                // A geometry lacking either member becomes an empty Geometry, not null.
                if (!root.TryGetProperty("type", out var typeElement) || !root.TryGetProperty("coordinates", out var coordsElement))
                    return geometry;
                
                // Lowercasing lets "Polygon" and "POLYGON" match alike; a null type or a type such
                // as "Point" matches no case and leaves every list null.
                switch (typeElement.GetString()?.ToLowerInvariant())
                {
                    case "polygon":
                        // The raw coordinates text is deserialized again with the shared options
                        // so that Point3DConverter reads each vertex.
                        geometry.Coordinates =
                            JsonSerializer.Deserialize<List<List<Point3D>>>(coordsElement.GetRawText(), options);
                        break;

                    case "multipolygon":
                        geometry.MultiPolygonCoordinates =
                            JsonSerializer.Deserialize<List<List<List<Point3D>>>>(coordsElement.GetRawText(), options);
                        break;

                    case "linestring":
                        geometry.LineStringCoordinates =
                            JsonSerializer.Deserialize<List<Point2D>>(coordsElement.GetRawText(), options);
                        break;
                }

                return geometry;
            }

            public override void Write(Utf8JsonWriter writer, Geometry value, JsonSerializerOptions options)
            {
                throw new NotSupportedException();
            }
        }
    }
}
