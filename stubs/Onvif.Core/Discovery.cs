// Stands in for the Onvif.Core NuGet package (not served here): WS-Discovery. A Probe goes to
// ONVIF_DISCOVERY_ENDPOINT (host:port; unset: the WS-Discovery multicast group) and every
// ProbeMatch that arrives before the timeout becomes a DiscoveryDevice.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Onvif.Core.Discovery.Models;

namespace Onvif.Core.Discovery
{
    public class WSDiscovery
    {
        static readonly XNamespace Env = "http://www.w3.org/2003/05/soap-envelope";
        static readonly XNamespace Wsa = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
        static readonly XNamespace Wsd = "http://schemas.xmlsoap.org/ws/2005/04/discovery";
        static readonly XNamespace Dn = "http://www.onvif.org/ver10/network/wsdl";

        public async Task<IEnumerable<DiscoveryDevice>> Discover(int timeout, CancellationToken cancellationToken = default)
        {
            var target = IPEndPoint.Parse(Environment.GetEnvironmentVariable("ONVIF_DISCOVERY_ENDPOINT") is { Length: > 0 } ep ? ep : "239.255.255.250:3702");
            var messageId = $"uuid:{Guid.NewGuid()}";
            var probe = new XElement(Env + "Envelope",
                new XAttribute(XNamespace.Xmlns + "dn", Dn),
                new XElement(Env + "Header",
                    new XElement(Wsa + "MessageID", messageId),
                    new XElement(Wsa + "To", "urn:schemas-xmlsoap-org:ws:2005:04:discovery"),
                    new XElement(Wsa + "Action", "http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe")),
                new XElement(Env + "Body", new XElement(Wsd + "Probe", new XElement(Wsd + "Types", "dn:NetworkVideoTransmitter"))));

            using var udp = new UdpClient(new IPEndPoint(target.Address.IsIPv6Multicast || target.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
            await udp.SendAsync(Encoding.UTF8.GetBytes(probe.ToString(SaveOptions.DisableFormatting)), target, cancellationToken);

            var devices = new List<DiscoveryDevice>();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            try
            {
                while (true)
                {
                    var result = await udp.ReceiveAsync(cts.Token);
                    XElement root;
                    try { root = XElement.Parse(Encoding.UTF8.GetString(result.Buffer)); }
                    catch (System.Xml.XmlException) { continue; }
                    if (root.Descendants(Wsa + "RelatesTo").FirstOrDefault()?.Value != messageId) continue;
                    foreach (var match in root.Descendants(Wsd + "ProbeMatch"))
                    {
                        var scopes = (match.Element(Wsd + "Scopes")?.Value ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        string Scope(string key) => Uri.UnescapeDataString(scopes.FirstOrDefault(s => s.StartsWith($"onvif://www.onvif.org/{key}/"))?.Split('/').Last() ?? "");
                        var address = match.Descendants(Wsa + "Address").FirstOrDefault()?.Value ?? "";
                        if (devices.Any(d => d.Address == address)) continue;
                        devices.Add(new DiscoveryDevice
                        {
                            Address = address,
                            XAdresses = (match.Element(Wsd + "XAddrs")?.Value ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries),
                            Types = (match.Element(Wsd + "Types")?.Value ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries),
                            Name = Scope("name"),
                            Model = Scope("hardware"),
                        });
                    }
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
            }
            return devices;
        }
    }
}

namespace Onvif.Core.Discovery.Models
{
    public class DiscoveryDevice
    {
        public string Address { get; set; } = "";
        public IEnumerable<string> XAdresses { get; set; } = [];
        public IEnumerable<string> Types { get; set; } = [];
        public string Model { get; set; } = "";
        public string Name { get; set; } = "";
    }
}
