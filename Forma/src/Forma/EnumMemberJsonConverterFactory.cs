/*
 * Lets System.Text.Json read and write any enum as a string. The string is the member's
 * EnumMemberAttribute value when present, or its field name otherwise. The factory builds one
 * generic converter per enum type. That converter fills two lookup tables once, in its static
 * constructor, and uses them in both directions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Forma
{
    public sealed class EnumMemberJsonConverterFactory : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert) => typeToConvert.IsEnum;

        /// <summary>
        /// MakeGenericType closes the private converter over the requested enum. The serializer
        /// only asks for it after CanConvert has accepted the type, so the struct, Enum constraint
        /// holds.
        /// </summary>
        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
            (JsonConverter)Activator.CreateInstance(
                typeof(EnumMemberJsonConverter<>).MakeGenericType(typeToConvert)!)!;

        private sealed class EnumMemberJsonConverter<T> : JsonConverter<T> where T : struct, Enum
        {
            private static readonly Dictionary<string, T> ValueToEnum = new();
            private static readonly Dictionary<T, string> EnumToValue = new();

            static EnumMemberJsonConverter()
            {
                // The public static fields of an enum are exactly its named members.
                foreach (FieldInfo field in typeof(T).GetFields(
                             BindingFlags.Public | BindingFlags.Static))
                {
                    T enumValue = (T)field.GetValue(null)!;
                    string jsonValue = field.GetCustomAttribute<EnumMemberAttribute>()?.Value
                                       ?? field.Name;
                    // If two members share a JSON name, the later one wins in ValueToEnum. If two
                    // names share one underlying value, EnumToValue keeps the later name.
                    ValueToEnum[jsonValue] = enumValue;
                    EnumToValue[enumValue] = jsonValue;
                }
            }

            public override T Read(
                ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                string? value = reader.GetString();
                // Matching is exact and case-sensitive. A null string is rejected the same way as
                // an unknown name.
                if (value is not null && ValueToEnum.TryGetValue(value, out T result))
                    return result;
                throw new JsonException(
                    $"'{value}' is not a valid value for enum {typeToConvert.Name}.");
            }

            /// <summary>
            /// Values with no named member, such as combined flags or casts of undefined numbers,
            /// fall back to ToString. That gives the number or comma-joined names.
            /// </summary>
            public override void Write(
                Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
                writer.WriteStringValue(EnumToValue.TryGetValue(value, out string? str)
                    ? str
                    : value.ToString());
        }
    }
}
