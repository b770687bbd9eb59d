using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace dorvovik.Models
{
    /// <summary>
    /// Settings for where recordings are stored; path is the folder uploads are limited to.
    /// </summary>
    public class RecordingStorage
    {
        public string type { get; set; } = string.Empty;
        /// <summary>
        /// Has no initializer, so it stays null when the JSON omits it.
        /// </summary>
        public string? path { get; set; } // Local path or SMB share path

        public class OAuth2
        {
            public string client_id { get; set; } = string.Empty;
            public string client_secret { get; set; } = string.Empty;
            public string refresh_token { get; set; } = string.Empty;
            public string access_token { get; set; } = string.Empty;
            public long expires_at { get; set; } = 0;
            public long last_update { get; set; } = 0;
        }

        public class Smb
        {
            public string unc_path { get; set; } = string.Empty;
            public string user { get; set; } = string.Empty;
            public string pass { get; set; } = string.Empty;
        }

        public class ExtDrive
        {
            public string device_path { get; set; } = string.Empty;
        }

        /// <summary>
        /// Each of these stays null when its section is absent from the JSON.
        /// </summary>
        public OAuth2? oauth2 { get; set; }
        public Smb? smb { get; set; }
        public ExtDrive? ext_drive { get; set; }

        /// <summary>
        /// Is 0 when the JSON omits it.
        /// </summary>
        public int storage_limit_mb { get; set; } = 0;

        /// <summary>
        /// Root folder that storages are mounted under (MisaTro sets it from MOUNT_ROOT_PATH).
        /// </summary>
        public string? mount_root_path { get; set; }

        // Static method to load data from JSON into the RecordingStorage class
        public static RecordingStorage Load(string json)
        {
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true, // C# standard for robust deserialization
                ReadCommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = false // Strict: C# default is false
            };

            // Deserialize returns null only for the JSON literal null. Malformed JSON or a
            // trailing comma throws JsonException instead.
            RecordingStorage? st = JsonSerializer.Deserialize<RecordingStorage>(json, options);
            if (st == null)
            {
                throw new Exception("Fail to parse!");
            }

            return st;
        }
    }
}
