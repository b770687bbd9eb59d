// Stands in for the Onvif.Core NuGet package (not served here): Account and Camera, the entry
// point that finds a device's service addresses (GetCapabilities) and holds its clients.
using System.Xml.Linq;

namespace Onvif.Core.Client.Camera;

public class Account(string host, string userName, string password)
{
    /// <summary>host or host:port of the device service.</summary>
    public string Host { get; } = host;
    public string UserName { get; } = userName;
    public string Password { get; } = password;
}

public partial class Camera
{
    public Account Account { get; }
    public Media.MediaClient Media { get; }
    /// <summary>PTZ service address, null when the device has none.</summary>
    public string? PtzServiceUrl { get; }

    private Camera(Account account, string mediaUrl, string? ptzUrl)
    {
        Account = account;
        Media = new Media.MediaClient(account, mediaUrl);
        PtzServiceUrl = ptzUrl;
    }

    /// <summary>Connects to the device; on failure calls exceptionHandler and returns null.</summary>
    public static Camera? Create(Account account, Action<Exception> exceptionHandler)
    {
        try
        {
            var deviceUrl = $"http://{account.Host}/onvif/device_service";
            var caps = Soap.CallAsync(deviceUrl, account,
                new XElement(Soap.Tds + "GetCapabilities", new XElement(Soap.Tds + "Category", "All"))).GetAwaiter().GetResult();
            string? XAddr(string service) => caps.Descendants(Soap.Tt + service).Elements(Soap.Tt + "XAddr").FirstOrDefault()?.Value;
            var mediaUrl = XAddr("Media") ?? throw new InvalidOperationException("The device has no media service!");
            return new Camera(account, mediaUrl, XAddr("PTZ"));
        }
        catch (Exception e)
        {
            exceptionHandler(e);
            return null;
        }
    }
}
