using System;

namespace dorvovik.TelteVan;

/// <summary>Configuration for the device-side <see cref="BoxSignIn" /> cache.</summary>
public sealed class BoxSignInOptions
{
    /// <summary>Base signin endpoint URL.</summary>
    public string Endpoint { get; set; } = "";

    /// <summary>Device identifier used for sign-in.</summary>
    public string DeviceId { get; set; } = "";

    /// <summary>Signature function the box uses to prove its identity for the device-signin exchange.</summary>
    public Func<string, string> SignBase64 { get; set; }

    /// <summary>Optional sink for diagnostic lines.</summary>
    public Action<string> Log { get; set; }

    /// <summary>Lower edge of the proactive-refresh jitter band before cached expiry.</summary>
    public TimeSpan RefreshMarginMin { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Upper edge of the proactive-refresh jitter band before cached expiry.</summary>
    public TimeSpan RefreshMarginMax { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>Reject a cached session locally if the device clock is within this margin of <c>expiredAtUtc</c>.</summary>
    public TimeSpan ExpirySafetyMargin { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Minimum wait between failed cloud attempts.</summary>
    public TimeSpan FailedRefreshRetryInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Maximum attempts under contention before surfacing the failure to the caller.</summary>
    public int MaxAttempts { get; set; } = 5;

    /// <summary>Base delay for exponential backoff with jitter.</summary>
    public TimeSpan RetryBaseDelay { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>Hard cap for backoff delay.</summary>
    public TimeSpan RetryMaxDelay { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Per-request timeout for signin/retry calls.</summary>
    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Camera this box relays for.
    /// </summary>
    public int? CameraNo { get; set; }
}
