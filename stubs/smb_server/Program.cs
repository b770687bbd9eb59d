// Stands in for an SMB file server (the box's SMB recording storage): SMB2 on 127.0.0.1:445 with
// one user (NTLM) and one share, enough for a client to log in and connect to the share, as
// MisaTro's check_smb_connection does. Files are not served (the share's store is empty).
// Usage: smb_server USER PASS SHARE
using System.Net;
using SMBLibrary;
using SMBLibrary.Authentication.GSSAPI;
using SMBLibrary.Authentication.NTLM;
using SMBLibrary.Server;

if (args.Length != 3)
{
    Console.Error.WriteLine("usage: smb_server USER PASS SHARE");
    return 2;
}
var (user, pass, shareName) = (args[0], args[1], args[2]);
var shares = new SMBShareCollection { new FileSystemShare(shareName, new NamedPipeStore(new())) };
var auth = new IndependentNTLMAuthenticationProvider(name => string.Equals(name, user, StringComparison.OrdinalIgnoreCase) ? pass : null!);
var server = new SMBServer(shares, new GSSProvider(auth));
server.Start(IPAddress.Loopback, SMBTransportType.DirectTCPTransport, false, true, false);
Console.WriteLine($@"serving \\127.0.0.1\{shareName} for {user}");
await Task.Delay(Timeout.Infinite);
return 0;
