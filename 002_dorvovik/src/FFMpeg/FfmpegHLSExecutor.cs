using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace dorvovik.FFMpeg;


/// <summary>
/// FFmpeg command execution part classification
/// </summary>
public class FfmpegCommandParts
{
    public List<FfmpegInput> VideoInputs { get; set; } = new List<FfmpegInput>();
    public List<FfmpegInput> AudioInputs { get; set; } = new List<FfmpegInput>();
    public string EncodeOptions { get; set; } = string.Empty; // Encoding options (filter, codec, etc.)
    public string GlobalOptions { get; set; } = string.Empty; //Before all input options (e.g. -y, -loglevel)
}

///FFmpeg input information
public class FfmpegInput
{
    public bool IsVideo { get; set; } = false;
    public string Options { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;

    public override string ToString()
    {
        // Trim drops the leading space when there are no options, giving "-i path".
        return (Options + " -i " + Path).Trim();
    }
}
