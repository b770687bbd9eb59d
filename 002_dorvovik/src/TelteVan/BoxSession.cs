/*
 * Holds one session's temporary access key, secret, session token, expiry, queue name and queue
 * URL as read-only values set once by the constructor; ToImmutableCredentials hands the key triple
 * to AWS SDK clients.
 */
using System;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.SQS;

namespace dorvovik.TelteVan;

/// <summary>Immutable resolved credentials + queue/bucket identity returned by <see cref="BoxSignIn" />.</summary>
public sealed class BoxSession
{
    public BoxSession(string accessKeyId, string secretAccessKey, string sessionToken, DateTime expirationUtc, string queueName, string queueUrl)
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
    /// Expiry is not carried into the result, so callers must check ExpirationUtc themselves before
    /// reuse.
    /// </summary>
    public ImmutableCredentials ToImmutableCredentials()
    {
        return new ImmutableCredentials(AccessKeyId, SecretAccessKey, SessionToken);
    }

    public override string ToString()
    {
        // Prints only queue and round-trip expiry, never the key, secret or token.
        return $"BoxSession(queue={QueueName}, expires={ExpirationUtc:O})";
    }
}
