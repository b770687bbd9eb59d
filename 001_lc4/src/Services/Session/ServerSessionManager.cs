namespace lc4.Services.Session;

/// <summary>
/// Holds the logged-in session of each box, keyed by box id.
/// </summary>
public static class ServerSessionManager
{
    private static readonly Dictionary<string, ServerSessionService> _sessions = new();
    private static readonly object _lock = new();

    /// <summary>Raised with the box id when a request finds the session expired.</summary>
    public static event Action<string>? SessionExpired;

    /// <summary>
    /// Registers the session of a box; a session already held for that box is disposed.
    /// </summary>
    public static void Add(string boxId, ServerSessionService session)
    {
        ServerSessionService? old;
        lock (_lock)
        {
            _sessions.TryGetValue(boxId, out old);
            _sessions[boxId] = session;
        }
        if (old != null && old != session) old.Dispose();
    }

    public static ServerSessionService? Get(string boxId)
    {
        lock (_lock)
        {
            return _sessions.TryGetValue(boxId, out var session) ? session : null;
        }
    }

    public static string? GetBoxId(ServerSessionService session)
    {
        lock (_lock)
        {
            return _sessions.FirstOrDefault(x => x.Value == session).Key;
        }
    }

    public static void NotifySessionExpired(string boxId)
    {
        Get(boxId)?.MarkSessionExpired();
        SessionExpired?.Invoke(boxId);
    }

    public static void DisposeAll()
    {
        List<ServerSessionService> sessions;
        lock (_lock)
        {
            sessions = [.. _sessions.Values];
            _sessions.Clear();
        }
        foreach (var session in sessions) session.Dispose();
    }
}
