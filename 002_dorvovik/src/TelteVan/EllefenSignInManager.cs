using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Amazon;
using Ellefen.Key;
using MisaTro.TelteVan;

namespace dorvovik.TelteVan;

/// <summary>Semi-static sign-in holder for the device.</summary>
/// <remarks>
///   Issues temporary credentials via <see cref="BoxSignIn"/> and keeps the resulting
///   <see cref="BoxSession"/> together with the resolved AWS region.
/// </remarks>
public static class EllefenSignInManager
{
    public static BoxSignIn Credentials { get; private set; }
    public static BoxSession Session { get; private set; }
    public static RegionEndpoint Region { get; private set; }

    /// <summary>
    /// Both must be set. A failed first attempt can leave Credentials set and Session still null,
    /// so this stays false until a session has been issued.
    /// </summary>
    public static bool IsSignedIn => Credentials != null && Session != null;

    /// <summary>Sign in (or re-issue) temporary credentials for the device.</summary>
    /// <remarks>
    ///   Only usable on Windows.
    /// </remarks>
    public static async Task SignInAsync(string deviceId, int cameraNo)
    {
        Util.Log.Info($"[BoxSignIn] Try to sign-in....");

        // This check runs before any property is assigned, so on other platforms the previous
        // Region, Credentials and Session stay as they were.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            throw new InvalidOperationException("Currently, BoxSignIn is supported only Windows.");
        }

        var endpoint = Environment.GetEnvironmentVariable("BOX_SIGNIN_ENDPOINT")
                       ?? throw new InvalidOperationException("BOX_SIGNIN_ENDPOINT is not set!");
        // An unset, empty or whitespace-only value falls back to the default region below.
        var regionName = Environment.GetEnvironmentVariable("AWS_REGION");
        if (string.IsNullOrWhiteSpace(regionName))
        {
            regionName = "ap-northeast-1";
        }
        Region = RegionEndpoint.GetBySystemName(regionName);

        var options = new BoxSignInOptions
        {
            Endpoint = endpoint,
            DeviceId = deviceId,
            CameraNo = cameraNo,
            SignBase64 = GarraRix.SignBase64,
        };

        // Credentials is replaced before the await. If GetSessionAsync throws, Session keeps the
        // previous session, and IsSignedIn can stay true.
        Credentials = new BoxSignIn(options);
        Session = await Credentials.GetSessionAsync();

        Util.Log.Info($"[BoxSignIn] Success to sign-in!!");
    }
}
