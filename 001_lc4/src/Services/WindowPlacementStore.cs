using System.Text.Json;
using Serilog;

namespace lc4.Services;

/// <summary>Normal bounds (physical pixels), maximized and pinned state of a window.</summary>
public record WindowPlacement(int X, int Y, int Width, int Height, bool IsMaximized, bool IsPinned);

/// <summary>
/// Window placements by window id, kept in one JSON file in the user data folder.
/// </summary>
public static class WindowPlacementStore
{
    private static readonly object _lock = new();
    private static string FilePath => Path.Combine(App.UserDataFolderPath, "window_placements.json");

    public static WindowPlacement? TryGet(string windowId)
    {
        lock (_lock)
        {
            return LoadAll().TryGetValue(windowId, out var placement) ? placement : null;
        }
    }

    public static void Save(string windowId, WindowPlacement placement)
    {
        lock (_lock)
        {
            var all = LoadAll();
            all[windowId] = placement;
            try
            {
                File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "WindowPlacementStore.Save failed.");
            }
        }
    }

    private static Dictionary<string, WindowPlacement> LoadAll()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Dictionary<string, WindowPlacement>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "WindowPlacementStore load failed.");
        }
        return new();
    }
}
