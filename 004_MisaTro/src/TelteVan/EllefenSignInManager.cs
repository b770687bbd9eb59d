/*
 * Holds process-wide sign-in state in static properties that stay null until SignInAsync succeeds.
 * SignInAsync checks the platform, reads the endpoint and region from environment variables,
 * builds a BoxSignIn with the device id and GarraRix's signer, and then awaits the first session.
 * Because Region and Credentials are assigned before the session is fetched, a failed fetch leaves
 * them set while Session stays null, so IsSignedIn stays false.
 */
using Amazon;
using MisaTro.Util;
using Ellefen.Key;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace MisaTro.TelteVan
{
    public static class EllefenSignInManager
    {
        public static BoxSignIn? Credentials { get; private set; } = null;
        public static BoxSession? Session { get; private set; } = null;
        public static RegionEndpoint? Region { get; private set; } = null;

        /// <summary>
        /// Both values are needed, because Credentials can be set while Session is still null after
        /// a failed first fetch.
        /// </summary>
        public static bool IsSignedIn => Credentials is not null && Session is not null;

        public static async Task SignInAsync(string deviceId)
        {
            Log.Info("[BoxSignIn] Try to sign-in....");

            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                throw new InvalidOperationException("Currently, BoxSignIn is supported only Windows.");

            // Only a missing variable is rejected; an empty value still gets through.
            string? endpoint = Environment.GetEnvironmentVariable("BOX_SIGNIN_ENDPOINT");
            if (endpoint is null)
                throw new InvalidOperationException("BOX_SIGNIN_ENDPOINT is not set!");

            string? region = Environment.GetEnvironmentVariable("AWS_REGION");
            // An unset, empty or whitespace-only AWS_REGION falls back to ap-northeast-1.
            if (string.IsNullOrWhiteSpace(region))
                region = "ap-northeast-1";
            Region = RegionEndpoint.GetBySystemName(region);

            Credentials = new BoxSignIn(new BoxSignInOptions
            {
                Endpoint = endpoint,
                DeviceId = deviceId,
                SignBase64 = GarraRix.SignBase64,
            });

            // 최초 sign-in
            Session = await Credentials.GetSessionAsync();
            Log.Info("[BoxSignIn] Success to sign-in!!");
        }
    }
}
