namespace dorvovik.TelteVan.Rpc.Commands;

/// <summary>
/// Sent with action "live".
/// </summary>
public class LiveStreamCommand : RpcCommand
{
    public LiveStreamParameters parameters { get; set; } = new();
    public class LiveStreamParameters
    {
        public string command { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 30 seconds when streaming_sec is absent.
        /// </summary>
        public int streaming_sec { get; set; } = 30;
        public string? bucket_name { get; set; } = string.Empty;
    }
}
