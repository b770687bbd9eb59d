// Stands in for the Onvif.Core NuGet package (not served here): the SOAP 1.2 transport with a
// WS-Security UsernameToken (password digest), which the package's generated clients use.
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Onvif.Core.Client;

internal static class Soap
{
    public static readonly XNamespace Env = "http://www.w3.org/2003/05/soap-envelope";
    public static readonly XNamespace Tds = "http://www.onvif.org/ver10/device/wsdl";
    public static readonly XNamespace Trt = "http://www.onvif.org/ver10/media/wsdl";
    public static readonly XNamespace Tptz = "http://www.onvif.org/ver20/ptz/wsdl";
    public static readonly XNamespace Tt = "http://www.onvif.org/ver10/schema";
    static readonly XNamespace Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    static readonly XNamespace Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
    const string DigestType = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest";

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    static XElement Security(string user, string password)
    {
        var nonce = RandomNumberGenerator.GetBytes(16);
        var created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        var digest = SHA1.HashData([.. nonce, .. Encoding.UTF8.GetBytes(created + password)]);
        return new XElement(Wsse + "Security",
            new XElement(Wsse + "UsernameToken",
                new XElement(Wsse + "Username", user),
                new XElement(Wsse + "Password", new XAttribute("Type", DigestType), Convert.ToBase64String(digest)),
                new XElement(Wsse + "Nonce", Convert.ToBase64String(nonce)),
                new XElement(Wsu + "Created", created)));
    }

    /// <summary>Sends one request and returns the first element of the reply's Body; a Fault throws.</summary>
    public static async Task<XElement> CallAsync(string url, Camera.Account account, XElement request, CancellationToken ct = default)
    {
        var envelope = new XElement(Env + "Envelope",
            new XElement(Env + "Header", string.IsNullOrEmpty(account.UserName) ? null : Security(account.UserName, account.Password)),
            new XElement(Env + "Body", request));
        using var content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "application/soap+xml");
        using var resp = await Http.PostAsync(url, content, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        XElement? body;
        try
        {
            body = XDocument.Parse(text).Root?.Element(Env + "Body")?.Elements().FirstOrDefault();
        }
        catch (System.Xml.XmlException)
        {
            body = null;
        }
        if (body == null)
            throw new InvalidOperationException($"Invalid SOAP response (HTTP {(int)resp.StatusCode}) from {url}");
        if (body.Name == Env + "Fault")
            throw new InvalidOperationException($"SOAP fault from {url}: " + string.Join(" ", body.Descendants(Env + "Text").Select(t => t.Value)));
        return body;
    }
}
