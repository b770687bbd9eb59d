namespace lc4.Views.Controls;

/// <summary>
/// Lifecycle of a streaming panel; ReceiveTimeout marks a stalled stream.
/// </summary>
public enum StreamingPanelState {
    Stopped = 0,
    Connecting = 1,
    Playing = 2,
    ReceiveTimeout = 3,
}
