/*
 * Holds the data types for signing a box in: an exception for sign-in failures, a session of
 * temporary AWS credentials tied to a queue, and the options that set the sign-in endpoint,
 * device, refresh timing, retries and callbacks. A session turns into AWS SDK credentials through
 * ToImmutableCredentials. The options carry delegates for signing a string to Base64 and for
 * logging. No state is shared between the types.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using MisaTro.Util;

namespace MisaTro.TelteVan
{
    /// <summary>
    /// Failure raised during sign-in; Step names the stage that failed, and StatusCode and
    /// ErrorCode may be null when there is no HTTP status or service error code to report.
    /// </summary>
    public sealed class BoxSignInException : Exception
    {
        public BoxSignInException(
            string message,
            string step,
            HttpStatusCode? statusCode,
            string? errorCode,
            bool isTransient = false,
            Exception? inner = null)
            : base(message, inner)
        {
            Step = step;
            StatusCode = statusCode;
            ErrorCode = errorCode;
            IsTransient = isTransient;
        }

        public string Step { get; }
        public HttpStatusCode? StatusCode { get; }
        public string? ErrorCode { get; }
        public bool IsTransient { get; }

        /// <summary>
        /// True only for HTTP 401; a null StatusCode gives false.
        /// </summary>
        public bool IsUnauthorized => StatusCode == HttpStatusCode.Unauthorized;
    }

    /// <summary>
    /// Immutable set of temporary credentials with their UTC expiry, plus the name and URL of the
    /// queue they belong to.
    /// </summary>
    public sealed class BoxSession
    {
        public BoxSession(
            string accessKeyId,
            string secretAccessKey,
            string sessionToken,
            DateTime expirationUtc,
            string queueName,
            string queueUrl)
        {
            AccessKeyId = accessKeyId;
            SecretAccessKey = secretAccessKey;
            SessionToken = sessionToken;
            ExpirationUtc = expirationUtc;
            QueueName = queueName;
            QueueUrl = queueUrl;
        }

        public string AccessKeyId { get; }
        public string SecretAccessKey { get; }
        public string SessionToken { get; }
        public DateTime ExpirationUtc { get; }
        public string QueueName { get; }
        public string QueueUrl { get; }

        /// <summary>
        /// Only the key id, secret and session token are passed on, so the expiry and queue details
        /// stay on this object.
        /// </summary>
        public Amazon.Runtime.ImmutableCredentials ToImmutableCredentials()
        {
            return new Amazon.Runtime.ImmutableCredentials(
                AccessKeyId,
                SecretAccessKey,
                SessionToken);
        }

        /// <summary>
        /// Shows only the queue name and the expiry in round-trip "O" format, so the key id, secret
        /// and token stay out of log output.
        /// </summary>
        public override string ToString()
        {
            return $"BoxSession(queue={QueueName}, expires={ExpirationUtc:O})";
        }
    }
    
    public sealed class BoxSignInOptions
    {
        public string Endpoint { get; set; } = "";
        public string DeviceId { get; set; } = "";

        /// <summary>
        /// Null by default, meaning no camera number is set.
        /// </summary>
        public int? CameraNo { get; set; } = null;

        public TimeSpan RefreshMarginMin { get; set; } = TimeSpan.FromMinutes(5);         // 만료 몇 분 전에 갱신 할 것인가?
        /// <summary>
        /// Paired with RefreshMarginMin, giving a default range of 5 to 10 minutes before expiry.
        /// </summary>
        public TimeSpan RefreshMarginMax { get; set; } = TimeSpan.FromMinutes(10);
        
        public TimeSpan ExpirySafetyMargin { get; set; } = TimeSpan.FromSeconds(30);      // 만료 시각에 임박한 자격을 사용하지 않도록 보정
        public TimeSpan FailedRefreshRetryInterval { get; set; } = TimeSpan.FromSeconds(30);

        public int MaxAttempts { get; set; } = 5;                                          // Retry 횟수
        public TimeSpan RetryBaseDelay { get; set; } = TimeSpan.FromSeconds(1);
        public TimeSpan RetryMaxDelay { get; set; } = TimeSpan.FromSeconds(30);
        public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Has no default although it is non-nullable, so it must be assigned before use.
        /// EllefenSignInManager sets it from GarraRix.
        /// </summary>
        public Func<string, string> SignBase64 { get; set; }
        /// <summary>
        /// Optional; may be left null.
        /// </summary>
        public Action<string>? Log { get; set; }
    }
}
