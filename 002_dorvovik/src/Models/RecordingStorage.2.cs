using System;
using System.Linq;
using System.Text.Json;

namespace dorvovik.Models;

/// <summary>
/// Settings for where recordings are stored; path is the folder uploads are limited to.
/// </summary>
public class RecordingStorage
{
    public string type { get; set; } = string.Empty;
    public string? path { get; set; }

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

    public OAuth2? oauth2 { get; set; }
    public Smb? smb { get; set; }
    public ExtDrive? ext_drive { get; set; }
    public int storage_limit_mb { get; set; } = 0;

    /// <summary>
    /// Comments in the JSON are skipped but trailing commas are rejected; property names match in
    /// any case.
    /// </summary>
    public static RecordingStorage Load(string json)
    {
        var opt = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = false,
        };

        var storage = JsonSerializer.Deserialize<RecordingStorage>(json, opt);

        // A JSON literal null deserializes to null and is reported as a parse failure.
        if (storage == null)
            throw new Exception("Fail to parse!");

        return storage;
    }
}
