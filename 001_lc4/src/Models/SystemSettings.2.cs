using System.IO;
using System.Text.Json;

namespace lc4.Models;

/// <summary>
/// Local preferences kept as JSON under the app data folder between runs.
/// </summary>
public class SystemSettings {
    private static readonly string FilePath =
        Path.Combine(App.AppDataFolderPath, "system_settings.json");

    public bool ShowGuide { get; set; } = true;

    public void Save() {
        // A failed save is logged and swallowed; the caller is never told.
        try {
            string json = JsonSerializer.Serialize(this);
            File.WriteAllText(FilePath, json);
        }
        catch (Exception ex) {
            Serilog.Log.Error(ex, "SystemSettings.Save failed.");
        }
    }

    public static SystemSettings Load() {
        try {
            if (File.Exists(FilePath)) {
                string json = File.ReadAllText(FilePath);
                // A file that deserializes to null yields defaults.
                return JsonSerializer.Deserialize<SystemSettings>(json) ?? new SystemSettings();
            }
        }
        catch (Exception ex) {
            Serilog.Log.Error(ex, "SystemSettings.Load failed.");
        }

        return new SystemSettings();
    }
}
