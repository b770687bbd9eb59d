namespace dorvovik.FFMpeg
{
    /// <summary>
    /// The ffmpeg executable that Video2MpegTs and FrameGrabber run (FFMPEG_PATH; "ffmpeg" from PATH
    /// when unset).
    /// </summary>
    public static class FFMpegConfig
    {
        public static string ModulePath { get; set; } = "ffmpeg";
    }
}
