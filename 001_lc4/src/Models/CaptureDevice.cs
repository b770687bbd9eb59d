/*
 * Describes capture hardware as nested lists: each video device holds its formats, each format its
 * frame sizes, and each size the frame rates it offers, while audio devices sit in a flat list
 * beside them.
 */
using System.Collections.Generic;

namespace lc4.Models
{
    public class CaptureSize
    {
        public uint width { get; set; }
        public uint height { get; set; }
        public List<float> fps_list { get; set; } = new();
    }
    public class CaptureFormat
    {
        public uint v4l2_format_id { get; set; }
        public string name { get; set; } = "";
        public List<CaptureSize> size_list { get; set; } = new();
    }
    public class VideoCaptureDevice
    {
        public string name { get; set; } = "";
        public string path { get; set; } = "";
        public List<CaptureFormat> format_list { get; set; } = new();
    }
    public class AudioCaptureDevice
    {
        /// <summary>
        /// Card and device start at -1, which marks a number that was never filled in.
        /// </summary>
        public int card { get; set; } = -1;
        public int device { get; set; } = -1;
        public string card_name { get; set; } = "";
        public string device_name { get; set; } = "";
    }
    public class CaptureDevice
    {
        public List<VideoCaptureDevice> video { get; set; } = new();
        public List<AudioCaptureDevice> audio { get; set; } = new();
    }
}
