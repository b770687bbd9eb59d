using System.Text.Json;
using Serilog;

namespace lc4.Services;

/// <summary>
/// Ids (Camera.CameraId) of the camera windows open at exit, opened again at the next start.
/// </summary>
public static class OpenCameraStore
{
    private static string FilePath => Path.Combine(App.UserDataFolderPath, "open_cameras.json");

    public static IReadOnlyList<string> Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath)) ?? [];
        }
        catch (Exception ex)
        {
            Log.Error(ex, "OpenCameraStore.Load failed.");
        }
        return [];
    }

    public static void Save(IEnumerable<string> cameraIds)
    {
        try
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(cameraIds.ToList()));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "OpenCameraStore.Save failed.");
        }
    }
}
