// Stands in for the Onvif.Core NuGet package (not served here): the PTZ service calls dorvovik
// makes (ContinuousMove, AbsoluteMove, RelativeMove, Stop) through Camera.Ptz.
using System.Globalization;
using System.Xml.Linq;
using Onvif.Core.Client.Common;

namespace Onvif.Core.Client.Camera
{
    public partial class Camera
    {
        private Ptz.PTZClient? _ptz;

        /// <summary>PTZ client, null when the device has no PTZ service.</summary>
        public Ptz.PTZClient? Ptz => PtzServiceUrl == null ? null : _ptz ??= new Ptz.PTZClient(Account, PtzServiceUrl);
    }
}

namespace Onvif.Core.Client.Ptz
{
    public class PTZClient(Camera.Account account, string url)
    {
        public string Url { get; } = url;

        /// <summary>timeout is an xs:duration such as "PT3S".</summary>
        public Task ContinuousMoveAsync(string profileToken, PTZSpeed velocity, string? timeout)
            => Soap.CallAsync(Url, account, new XElement(Soap.Tptz + "ContinuousMove",
                new XElement(Soap.Tptz + "ProfileToken", profileToken),
                Vector(Soap.Tptz + "Velocity", velocity.PanTilt, velocity.Zoom),
                timeout == null ? null : new XElement(Soap.Tptz + "Timeout", timeout)));

        public Task AbsoluteMoveAsync(string profileToken, PTZVector position, PTZSpeed? speed)
            => Soap.CallAsync(Url, account, new XElement(Soap.Tptz + "AbsoluteMove",
                new XElement(Soap.Tptz + "ProfileToken", profileToken),
                Vector(Soap.Tptz + "Position", position.PanTilt, position.Zoom),
                speed == null ? null : Vector(Soap.Tptz + "Speed", speed.PanTilt, speed.Zoom)));

        public Task RelativeMoveAsync(string profileToken, PTZVector translation, PTZSpeed? speed)
            => Soap.CallAsync(Url, account, new XElement(Soap.Tptz + "RelativeMove",
                new XElement(Soap.Tptz + "ProfileToken", profileToken),
                Vector(Soap.Tptz + "Translation", translation.PanTilt, translation.Zoom),
                speed == null ? null : Vector(Soap.Tptz + "Speed", speed.PanTilt, speed.Zoom)));

        public Task StopAsync(string profileToken, bool panTilt, bool zoom)
            => Soap.CallAsync(Url, account, new XElement(Soap.Tptz + "Stop",
                new XElement(Soap.Tptz + "ProfileToken", profileToken),
                new XElement(Soap.Tptz + "PanTilt", panTilt ? "true" : "false"),
                new XElement(Soap.Tptz + "Zoom", zoom ? "true" : "false")));

        private static XElement Vector(XName name, Vector2D? panTilt, Vector1D? zoom)
            => new(name,
                panTilt == null ? null : new XElement(Soap.Tt + "PanTilt",
                    new XAttribute("x", panTilt.x.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("y", panTilt.y.ToString(CultureInfo.InvariantCulture))),
                zoom == null ? null : new XElement(Soap.Tt + "Zoom",
                    new XAttribute("x", zoom.x.ToString(CultureInfo.InvariantCulture))));
    }
}

namespace Onvif.Core.Client.Common
{
    public class PTZVector { public Vector2D? PanTilt { get; set; } public Vector1D? Zoom { get; set; } }
}
