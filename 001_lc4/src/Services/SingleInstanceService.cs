namespace lc4.Services;

/// <summary>
/// Allows one running instance per user session: the first launch owns a named mutex for its lifetime.
/// </summary>
public static class SingleInstanceService
{
    private static Mutex? _mutex;
    private static bool? _isLaunchOK;

    /// <summary>False when another instance already holds the mutex.</summary>
    public static bool IsLaunchOK
    {
        get
        {
            if (_isLaunchOK == null)
            {
                _mutex = new Mutex(true, "LiveCapture4_Mutex_Name", out var createdNew);
                _isLaunchOK = createdNew;
            }
            return _isLaunchOK.Value;
        }
    }
}
