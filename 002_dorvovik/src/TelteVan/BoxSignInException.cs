using System;
using System.Net;

namespace dorvovik.TelteVan;

/// <summary>Typed failure for <see cref="BoxSignIn" /> network/protocol errors.</summary>
/// <remarks>
/// Surfaces a classified, network-aware error instead of leaking raw
/// <see cref="System.Net.Http.HttpRequestException"/>: the box can distinguish an HTTP error
/// ( rejected by TelteVan — <see cref="StatusCode"/> / <see cref="ErrorCode"/> are populated)
/// from a connectivity failure ( DNS / connect / TLS / timeout — both are null and
/// <see cref="IsTransient"/> is <see langword="true"/>, so the caller can retry or log).
/// </remarks>
public sealed class BoxSignInException : Exception
{
    /// <summary>
    /// isTransient is taken as given and not worked out from statusCode, so the thrower decides
    /// whether a retry may help. A null statusCode also makes IsUnauthorized false.
    /// </summary>
    public BoxSignInException(
        string message,
        string step,
        HttpStatusCode? statusCode,
        string errorCode,
        bool isTransient = false,
        Exception inner = null)
        : base(message, inner)
    {
        Step = step;
        // Null means the service never answered, for example a DNS, connect, TLS or timeout
        // failure.
        StatusCode = statusCode;
        ErrorCode = errorCode;
        IsTransient = isTransient;
    }

    /// <summary>Protocol step that failed.</summary>
    public string Step { get; }

    /// <summary>HTTP status returned by TelteVan, or <see langword="null"/> for a pure connectivity failure.</summary>
    public HttpStatusCode? StatusCode { get; }

    /// <summary>TelteVan error code, or <see langword="null"/>.</summary>
    public string ErrorCode { get; }

    /// <summary><see langword="true"/> when the failure may go away on retry (e.g. DNS / connect / TLS / timeout).</summary>
    public bool IsTransient { get; }

    /// <summary><see langword="true"/> when the cloud answered with HTTP 401 Unauthorized.</summary>
    public bool IsUnauthorized => StatusCode == HttpStatusCode.Unauthorized;
}
