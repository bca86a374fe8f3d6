// Stand-in for Nett, which no registry serves here: Toml.ReadFile / Toml.WriteFile with the two property
// mappings this program uses (case-insensitive reading, generated keys on writing). The TOML itself is
// parsed and written by Tomlyn; System.Text.Json maps between the TOML tables and the program's classes.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Tomlyn.Model;

namespace Nett
{
    public enum TargetPropertySelector { Exact, IgnoreCase }

    public sealed class TargetPropertySelectors
    {
        public TargetPropertySelector IgnoreCase => TargetPropertySelector.IgnoreCase;
    }

    public sealed class KeyGenerators
    {
        public Func<string, string> LowerCase => key => key.ToLowerInvariant();
    }

    public sealed class PropertyMappingBuilder
    {
        private readonly TomlSettings _settings;

        internal PropertyMappingBuilder(TomlSettings settings) => _settings = settings;

        public PropertyMappingBuilder UseTargetPropertySelector(Func<TargetPropertySelectors, TargetPropertySelector> select)
        {
            _settings.IgnoreCase = select(new TargetPropertySelectors()) == TargetPropertySelector.IgnoreCase;
            return this;
        }

        public PropertyMappingBuilder UseKeyGenerator(Func<KeyGenerators, Func<string, string>> select)
        {
            _settings.KeyGenerator = select(new KeyGenerators());
            return this;
        }
    }

    public sealed class TomlSettingsBuilder
    {
        private readonly TomlSettings _settings;

        internal TomlSettingsBuilder(TomlSettings settings) => _settings = settings;

        public TomlSettingsBuilder ConfigurePropertyMapping(Action<PropertyMappingBuilder> configure)
        {
            configure(new PropertyMappingBuilder(_settings));
            return this;
        }
    }

    public sealed class TomlSettings
    {
        internal bool IgnoreCase { get; set; }
        internal Func<string, string> KeyGenerator { get; set; }

        public static TomlSettings Create(Action<TomlSettingsBuilder> configure)
        {
            var settings = new TomlSettings();
            configure(new TomlSettingsBuilder(settings));
            return settings;
        }
    }

    public static class Toml
    {
        public static T ReadFile<T>(string path, TomlSettings settings)
        {
            TomlTable table = Tomlyn.Toml.ToModel(File.ReadAllText(path), path);
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = settings?.IgnoreCase == true };
            return ToJson(table).Deserialize<T>(options);
        }

        public static void WriteFile<T>(T obj, string path, TomlSettings settings)
        {
            var options = new JsonSerializerOptions();
            if (settings?.KeyGenerator != null) options.PropertyNamingPolicy = new GeneratedNames(settings.KeyGenerator);
            var table = (TomlTable)ToToml(JsonSerializer.SerializeToNode(obj, options));
            File.WriteAllText(path, Tomlyn.Toml.FromModel(table));
        }

        /// <summary>
        /// TOML date-times, and any other value type not matched above, reach the target class only
        /// as their string form, whereas Nett maps TOML date-times onto date-time properties.
        /// </summary>
        private static JsonNode ToJson(object value) => value switch
        {
            TomlTable table => new JsonObject(table.Select(kv => new System.Collections.Generic.KeyValuePair<string, JsonNode>(kv.Key, ToJson(kv.Value)))),
            TomlTableArray tables => new JsonArray(tables.Select(ToJson).ToArray()),
            TomlArray array => new JsonArray(array.Select(ToJson).ToArray()),
            string s => JsonValue.Create(s),
            bool b => JsonValue.Create(b),
            long l => JsonValue.Create(l),
            double d => JsonValue.Create(d),
            _ => JsonValue.Create(value.ToString()),
        };

        private static object ToToml(JsonNode node)
        {
            switch (node)
            {
                case null:
                    return null;
                case JsonObject obj:
                    var table = new TomlTable();
                    foreach (var (key, child) in obj)
                    {
                        object value = ToToml(child);
                        if (value != null) table[key] = value;
                    }
                    return table;
                case JsonArray array when array.Count > 0 && array.All(item => item is JsonObject):
                    var tables = new TomlTableArray();
                    foreach (JsonNode item in array) tables.Add((TomlTable)ToToml(item));
                    return tables;
                case JsonArray array:
                    var values = new TomlArray();
                    foreach (JsonNode item in array) values.Add(ToToml(item));
                    return values;
                default:
                    JsonValue v = node.AsValue();
                    return v.GetValueKind() switch
                    {
                        JsonValueKind.String => v.GetValue<string>(),
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        _ => long.TryParse(v.ToJsonString(), out long l) ? (object)l : double.Parse(v.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture),
                    };
            }
        }

        private sealed class GeneratedNames : JsonNamingPolicy
        {
            private readonly Func<string, string> _generate;

            public GeneratedNames(Func<string, string> generate) => _generate = generate;

            public override string ConvertName(string name) => _generate(name);
        }
    }
}
