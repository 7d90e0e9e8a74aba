using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Forma
{
    /// <summary>
    /// Factory for converters of "Path" types that carry an AdditionalProperties dictionary.
    /// When reading, the properties of a JSON object are copied into AdditionalProperties,
    /// and any other JSON value is stored under the "value" key. When writing, a model that
    /// only holds a "value" entry is written as that value again.
    /// </summary>
    public sealed class LenientAnyOfJsonConverterFactory : JsonConverterFactory
    {
        /// <summary>
        /// Matching is by simple type name, so any type called "Path" in any namespace qualifies,
        /// as long as it exposes an AdditionalProperties property.
        /// </summary>
        public override bool CanConvert(Type typeToConvert)
        {
            return typeToConvert.Name == "Path" && typeToConvert.GetProperty("AdditionalProperties") != null;
        }

        public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        {
            return (JsonConverter)Activator.CreateInstance(
                typeof(LenientAnyOfJsonConverter<>).MakeGenericType(typeToConvert)
            )!;
        }
        
        private sealed class LenientAnyOfJsonConverter<T>
            : JsonConverter<T>
        {
            public override T? Read(
                ref Utf8JsonReader reader,
                Type typeToConvert,
                JsonSerializerOptions options)
            {
                using var document = JsonDocument.ParseValue(ref reader);

                // Requires a public parameterless constructor, and that constructor must
                // initialise AdditionalProperties, because the dictionary is fetched and written
                // into rather than assigned.
                var result = (T?)Activator.CreateInstance(typeToConvert);
                var additional = (IDictionary<string, object?>)typeToConvert.GetProperty("AdditionalProperties")!.GetValue(result)!;
                
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    // Clone is needed because the document is disposed when Read returns; an
                    // uncloned element would point into freed memory.
                    additional["value"] = document.RootElement.Clone();
                }
                else
                {
                    foreach (var prop in document.RootElement.EnumerateObject())
                    {
                        // A duplicate property name keeps the last value seen, since the indexer
                        // overwrites.
                        additional[prop.Name] = prop.Value.Clone();
                    }
                }

                return result;
            }

            public override void Write(
                Utf8JsonWriter writer,
                T value,
                JsonSerializerOptions options)
            {
                var additional = (IDictionary<string, object?>)value!
                    .GetType()
                    .GetProperty("AdditionalProperties")!
                    .GetValue(value)!;
                
                // This is a hack to make models that were read as a string marked as
                // AdditionalProperties["value"] be serialized as a string again
                if (additional.Count == 1 && additional.TryGetValue("value", out var v))
                {
                    // This also fires for an object that was read with a single property literally
                    // named "value", so such an object is written back as its bare value.
                    JsonSerializer.Serialize(writer, v, options);
                    return;
                }
                
                JsonSerializer.Serialize<
                    IDictionary<string, object?>
                >(writer, additional, options);
            }
        }
    }
}
