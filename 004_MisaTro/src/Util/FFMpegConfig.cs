namespace MisaTro.Util;

/// <summary>ffmpeg の実行ファイル (FFMPEG_PATH、未設定なら PATH 上の ffmpeg)。</summary>
public static class FFMpegConfig
{
    public static string ModulePath { get; set; } = "ffmpeg";
}
