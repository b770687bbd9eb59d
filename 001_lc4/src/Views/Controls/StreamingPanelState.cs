/*
 * Four panel states; Stopped is the zero value and therefore the default.
 */
namespace lc4.Views.Controls
{
    public enum StreamingPanelState
    {
        Stopped,
        Connecting,
        Playing,
        ReceiveTimeout,
    }
}
