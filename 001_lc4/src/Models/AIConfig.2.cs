using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace lc4.Models
{
    public class AIConfig
    {
        /// <summary>
        /// The unique identifier of the currently active processing logic.
        /// </summary>
        public string ActiveProcessor { get; set; } = string.Empty;

        /// <summary>
        /// Configurations for all registered AI processors.
        /// </summary>
        public List<AIProcessorConfig> Processors { get; set; } = new();
    }

    public class AIProcessorConfig
    {
        /// <summary>
        /// Type identifier for the processing logic.
        /// </summary>
        public string Type { get; set; } = string.Empty;

        /// <summary>
        /// Display title of the processing logic.
        /// </summary>
        public string Title { get; set; } = string.Empty;

        /// <summary>
        /// Retrieves a typed value from the Extra dictionary.
        /// Returns defaultValue if the key does not exist.
        /// </summary>
        public T Get<T>(string key, T defaultValue = default)
        {
            if (Extra.TryGetValue(key, out var element))
            {
                // A present key whose JSON doesn't fit T throws instead of returning defaultValue;
                // a JSON null gives null or default.
                return JsonSerializer.Deserialize<T>(element.GetRawText(), JsonOptions);
            }
            return defaultValue;
        }

        /// <summary>
        /// Attempts to retrieve a typed value from the Extra dictionary.
        /// </summary>
        public bool TryGet<T>(string key, out T value)
        {
            if (Extra.TryGetValue(key, out var element))
            {
                value = JsonSerializer.Deserialize<T>(element.GetRawText(), JsonOptions);
                return true;
            }
            value = default!;
            return false;
        }

        /// <summary>
        /// Sets a value in the Extra dictionary.
        /// </summary>
        public void Set<T>(string key, T value)
        {
            // The value is stored as an already serialized element, so later changes to the
            // original object don't reach Extra.
            Extra[key] = JsonSerializer.SerializeToElement(value, JsonOptions);
        }

        /// <summary>
        /// Unregistered parameters are automatically stored and retained in this dictionary.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Extra { get; set; } = new();

        /// <summary>
        /// Shared by Get, TryGet and Set so values are read back with the same converters they were
        /// written with.
        /// </summary>
        public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new PointJsonConverter() }
        };
    }
}
