// Stands in for the Onvif.Core NuGet package (not served here): the media service calls
// (GetProfiles, GetStreamUri, GetSnapshotUri) and the schema types they return.
using System.Globalization;
using System.Xml.Linq;
using Onvif.Core.Client.Common;

namespace Onvif.Core.Client.Media
{
    public class MediaClient(Camera.Account account, string url)
    {
        public string Url { get; } = url;

        public async Task<GetProfilesResponse> GetProfilesAsync()
        {
            var res = await Soap.CallAsync(Url, account, new XElement(Soap.Trt + "GetProfiles"));
            return new GetProfilesResponse { Profiles = res.Elements(Soap.Trt + "Profiles").Select(Profile.Parse).ToArray() };
        }

        public async Task<MediaUri> GetStreamUriAsync(StreamSetup streamSetup, string profileToken)
        {
            var res = await Soap.CallAsync(Url, account, new XElement(Soap.Trt + "GetStreamUri",
                new XElement(Soap.Trt + "StreamSetup",
                    new XElement(Soap.Tt + "Stream", streamSetup.Stream),
                    new XElement(Soap.Tt + "Transport", new XElement(Soap.Tt + "Protocol", streamSetup.Transport.Protocol))),
                new XElement(Soap.Trt + "ProfileToken", profileToken)));
            return MediaUri.Parse(res);
        }

        public async Task<MediaUri> GetSnapshotUriAsync(string profileToken)
        {
            var res = await Soap.CallAsync(Url, account, new XElement(Soap.Trt + "GetSnapshotUri",
                new XElement(Soap.Trt + "ProfileToken", profileToken)));
            return MediaUri.Parse(res);
        }
    }

    public class GetProfilesResponse
    {
        public Profile[] Profiles { get; set; } = [];
    }
}

namespace Onvif.Core.Client.Common
{
    internal static class X
    {
        public static XElement? E(this XElement? e, string name) => e?.Element(Soap.Tt + name);
        public static float? F(this XElement? e, string name)
            => e?.Element(Soap.Tt + name) is { } v ? float.Parse(v.Value, CultureInfo.InvariantCulture) : null;
    }

    public class Profile
    {
        public string token { get; set; } = "";
        public string Name { get; set; } = "";
        public VideoEncoderConfiguration? VideoEncoderConfiguration { get; set; }
        public AudioEncoderConfiguration? AudioEncoderConfiguration { get; set; }
        public PTZConfiguration? PTZConfiguration { get; set; }

        internal static Profile Parse(XElement p)
        {
            var v = p.E("VideoEncoderConfiguration");
            var a = p.E("AudioEncoderConfiguration");
            var z = p.E("PTZConfiguration");
            return new Profile
            {
                token = (string?)p.Attribute("token") ?? "",
                Name = p.E("Name")?.Value ?? "",
                VideoEncoderConfiguration = v == null ? null : new VideoEncoderConfiguration
                {
                    Encoding = v.E("Encoding")?.Value ?? "",
                    Resolution = new VideoResolution { Width = (int)(v.E("Resolution").F("Width") ?? 0), Height = (int)(v.E("Resolution").F("Height") ?? 0) },
                    RateControl = new VideoRateControl { FrameRateLimit = (int)(v.E("RateControl").F("FrameRateLimit") ?? 0) },
                },
                AudioEncoderConfiguration = a == null ? null : new AudioEncoderConfiguration { Encoding = a.E("Encoding")?.Value ?? "" },
                PTZConfiguration = z == null ? null : new PTZConfiguration
                {
                    token = (string?)z.Attribute("token") ?? "",
                    DefaultPTZSpeed = z.E("DefaultPTZSpeed") is { } s ? new PTZSpeed
                    {
                        PanTilt = s.E("PanTilt") is { } pt ? new Vector2D { x = float.Parse((string)pt.Attribute("x")!, CultureInfo.InvariantCulture), y = float.Parse((string)pt.Attribute("y")!, CultureInfo.InvariantCulture) } : null,
                        Zoom = s.E("Zoom") is { } zm ? new Vector1D { x = float.Parse((string)zm.Attribute("x")!, CultureInfo.InvariantCulture) } : null,
                    } : null,
                    PanTiltLimits = z.E("PanTiltLimits").E("Range") is { } r ? new PanTiltLimits { Range = new Space2DDescription { XRange = FloatRange.Parse(r.E("XRange")), YRange = FloatRange.Parse(r.E("YRange")) } } : null,
                    ZoomLimits = z.E("ZoomLimits").E("Range") is { } zr ? new ZoomLimits { Range = new Space1DDescription { XRange = FloatRange.Parse(zr.E("XRange")) } } : null,
                },
            };
        }
    }

    public class VideoEncoderConfiguration
    {
        public string Encoding { get; set; } = "";
        public VideoResolution Resolution { get; set; } = new();
        public VideoRateControl RateControl { get; set; } = new();
    }
    public class VideoResolution { public int Width { get; set; } public int Height { get; set; } }
    public class VideoRateControl { public int FrameRateLimit { get; set; } }
    public class AudioEncoderConfiguration { public string Encoding { get; set; } = ""; }

    public class PTZConfiguration
    {
        public string token { get; set; } = "";
        public PTZSpeed? DefaultPTZSpeed { get; set; }
        public PanTiltLimits? PanTiltLimits { get; set; }
        public ZoomLimits? ZoomLimits { get; set; }
    }
    public class PTZSpeed { public Vector2D? PanTilt { get; set; } public Vector1D? Zoom { get; set; } }
    public class Vector2D { public float x { get; set; } public float y { get; set; } }
    public class Vector1D { public float x { get; set; } }
    public class PanTiltLimits { public Space2DDescription Range { get; set; } = new(); }
    public class ZoomLimits { public Space1DDescription Range { get; set; } = new(); }
    public class Space2DDescription { public FloatRange XRange { get; set; } = new(); public FloatRange YRange { get; set; } = new(); }
    public class Space1DDescription { public FloatRange XRange { get; set; } = new(); }
    public class FloatRange
    {
        public float Min { get; set; }
        public float Max { get; set; }
        internal static FloatRange Parse(XElement? e) => new() { Min = e.F("Min") ?? 0, Max = e.F("Max") ?? 0 };
    }

    public class StreamSetup
    {
        public string Stream { get; set; } = "RTP-Unicast";
        public Transport Transport { get; set; } = new();
    }
    public class Transport { public string Protocol { get; set; } = "RTSP"; }

    public class MediaUri
    {
        public string Uri { get; set; } = "";
        internal static MediaUri Parse(XElement res) => new() { Uri = res.Descendants(Soap.Tt + "Uri").FirstOrDefault()?.Value ?? "" };
    }
}
