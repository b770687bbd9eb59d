using System;
using System.Collections.Generic;

namespace dorvovik.FFMpeg
{
    // ---------------------------
    // Data Transfer Objects (DTOs)
    // ---------------------------

    /// <summary>
    /// Parts of an FFmpeg command line for one camera.
    /// </summary>
    public class FfmpegCommandParts
    {
        /// <summary>Video stream inputs for this camera.</summary>
        public List<FfmpegInput> VideoInputs { get; set; } = new();

        /// <summary>Audio stream inputs for this camera.</summary>
        public List<FfmpegInput> AudioInputs { get; set; } = new();

        /// <summary>Encode options for this camera (filter, codec, etc.).</summary>
        public string EncodeOptions { get; set; } = string.Empty;

        /// <summary>Options before all inputs (e.g. -y, -loglevel).</summary>
        public string GlobalOptions { get; set; } = string.Empty;
    }

    /// <summary>
    /// One FFmpeg input with its options.
    /// </summary>
    public class FfmpegInput
    {
        /// <summary>
        /// Defaults to false, so it must be set explicitly for video inputs.
        /// </summary>
        public bool IsVideo { get; set; } = false;

        ///<summary>Base path of the file.</summary>
        public string Path { get; set; } = string.Empty;

        /// <summary>Full ex options include "-f rtsp -rtsp_transport tcp"</summary>
        public string Options { get; set; } = string.Empty;

        public override string ToString()
        {
            // Trim drops the leading space when Options is empty. For example, Options "" and Path
            // "cam.mp4" give "-i cam.mp4". Path is appended exactly as given.
            return (Options + " -i " + Path).Trim();
        }
    }
}
