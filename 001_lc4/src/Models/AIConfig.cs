/*
 * Holds a camera's AI setup: which processor is active and a list of processor entries. Each entry
 * has a type and title, and [JsonExtensionData] collects every other JSON property into Extra.
 * Get, TryGet and Set turn those loose values into typed objects and back through one shared
 * options instance, so reads and writes match names and points the same way.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace lc4.Models
{
    public class AIConfig
    {
        public string ActiveProcessor { get; set; } = string.Empty;
        public List<AIProcessorConfig> Processors { get; set; } = new();
    }

    public class AIProcessorConfig
    {
        public string Type  { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;

        [JsonExtensionData]
        public Dictionary<string, JsonElement> Extra { get; set; } = new();

        public static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new PointJsonConverter() }
        };

        /// <summary>
        /// A key that is present is always deserialized, even when it holds JSON null, so
        /// defaultValue is returned only when the key is absent.
        /// </summary>
        public T? Get<T>(string key, T? defaultValue = default)
        {
            if (Extra.TryGetValue(key, out var el))
                return JsonSerializer.Deserialize<T>(el.GetRawText(), JsonOptions);
            return defaultValue;
        }

        public bool TryGet<T>(string key, out T? value)
        {
            if (Extra.TryGetValue(key, out var el))
            {
                value = JsonSerializer.Deserialize<T>(el.GetRawText(), JsonOptions);
                return true;
            }
            value = default;
            return false;
        }

        public void Set<T>(string key, T value)
        {
            Extra[key] = JsonSerializer.SerializeToElement(value, JsonOptions);
        }
    }
}
