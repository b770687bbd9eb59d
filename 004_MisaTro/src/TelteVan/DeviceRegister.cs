/*
 * Registers a device public key with the server at REGISTER_DEVICE_ENDPOINT by posting a JSON
 * body, and parses the success body into RegisterResult. Request failures and server error replies
 * become DeviceRegisterException, carrying the HTTP status and the server's error string when
 * there is one. A cancellation requested through the caller's token passes through unchanged. Only
 * a 409 reply whose error is "conflict_retry" is retried, with up to three posts in total and
 * growing delays between them.
 */
using System.Text;
using System.Text.Json;
using MisaTro.Util;

namespace misatro.TelteVan;
/// <summary>
/// デバイス登録 API の成功レスポンスボディ。
/// </summary>
public sealed record RegisterResult(string DeviceId, string KeyId, string Tier, string Status, string Result)
{
    /// <summary>デバイスID。</summary>
    [System.Text.Json.Serialization.JsonPropertyName("device_id")]
    public string DeviceId { get; init; } = DeviceId;

    /// <summary>鍵ID（key_id）。</summary>
    [System.Text.Json.Serialization.JsonPropertyName("key_id")]
    public string KeyId { get; init; } = KeyId;

    /// <summary>適用ティア。</summary>
    [System.Text.Json.Serialization.JsonPropertyName("tier")]
    public string Tier { get; init; } = Tier;

    /// <summary>ステータス。</summary>
    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public string Status { get; init; } = Status;

    /// <summary>登録結果。</summary>
    [System.Text.Json.Serialization.JsonPropertyName("result")]
    public string Result { get; init; } = Result;
}

/// <summary>
/// デバイス登録が失敗したことを表す例外。
/// サーバーのエラーレスポンス、またはネットワークエラーで送出される。
/// </summary>
public sealed class DeviceRegisterException : Exception
{
    /// <summary>
    /// サーバー応答の HTTP ステータスコード。
    /// ネットワークエラー時は <c>null</c>。
    /// </summary>
    public System.Net.HttpStatusCode? StatusCode { get; }

    /// <summary>
    /// サーバー応答（<c>{"error": "..."}</c>）の error 文字列。
    /// ネットワークエラー時や解釈不能時は <c>null</c>。
    /// </summary>
    public string? ErrorCode { get; }

    /// <summary>
    /// <see cref="DeviceRegisterException"/> の新しいインスタンスを初期化する。
    /// </summary>
    /// <param name="message">ユーザー向けにそのまま表示できるメッセージ。</param>
    /// <param name="statusCode">サーバー応答の HTTP ステータスコード。</param>
    /// <param name="errorCode">サーバー応答の error 文字列。</param>
    /// <param name="inner">元例外。</param>
    public DeviceRegisterException(string message,
        System.Net.HttpStatusCode? statusCode = null, string? errorCode = null,
        Exception? inner = null) : base(message, inner)
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
    }
}

/// <summary>
/// 公開鍵を登録する静的クラス。
/// </summary>
public static class DeviceRegister
{
    /// <summary>Register 全体の最大試行回数（初回を含む）。</summary>
    private const int MaxAttempts = 3;

    /// <summary>
    /// デバイスの公開鍵を登録し、登録結果を返す。
    /// </summary>
    /// <param name="device_id">デバイスID。</param>
    /// <param name="device_public_key">登録する公開鍵。</param>
    /// <param name="name">任意のデバイス名。</param>
    /// <param name="ct">キャンセルトークン。</param>
    /// <returns>登録結果。</returns>
    /// <exception cref="DeviceRegisterException">登録に失敗した場合（ユーザー向けメッセージ付き）。</exception>
    /// <exception cref="OperationCanceledException">キャンセルされた場合。</exception>
    public static async Task<RegisterResult> Register(string device_id, string device_public_key, string name, CancellationToken ct = default)
    {
        // The endpoint is read on every call. If it is unset, the method throws before any request
        // is made.
        var register_endpoint = Environment.GetEnvironmentVariable("REGISTER_DEVICE_ENDPOINT");
        if (register_endpoint == null)
        {
            throw new InvalidOperationException("Invalid enviroments! [REGISTER_DEVICE_ENDPOINT]");
        }

        // A null name is sent as an empty string. The body is serialized once and the same JSON is
        // resent on each retry.
        var body = new Dictionary<string, string>
        {
            ["device_id"] = device_id,
            ["public_key"] = device_public_key,
            ["name"] = name ?? string.Empty,
        };
        string json = JsonSerializer.Serialize(body);

        int attempt = 1;

        // The placeholder only satisfies definite assignment. The loop leaves either through break
        // after result is set, or by throwing.
        RegisterResult result = default!;
        while (true)
        {
            HttpResponseMessage resp;
            string text;
            try
            {
                // New content is built on every attempt.
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                resp = await _http.PostAsync(register_endpoint, content, ct).ConfigureAwait(false);
                text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the caller's own cancellation is rethrown as-is. Any other
                // OperationCanceledException, such as one from the 15 s client timeout, falls to
                // the next catch and becomes a DeviceRegisterException.
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
            {
                // 接続不能 / タイムアウト
                throw new DeviceRegisterException("登録サーバーに接続できませんでした。", inner: ex);
            }

            // The response is disposed at the end of each attempt, including when the loop
            // continues to retry or throws.
            using (resp)
            {

                if (resp.IsSuccessStatusCode)
                {
                    // The JsonPropertyName attributes map the snake_case keys such as device_id. A
                    // body of literal null gives null, which is reported just below.
                    var parsed = JsonSerializer.Deserialize<RegisterResult>(text);
                    if (parsed == null)
                    {
                        throw new DeviceRegisterException(
                            "登録レスポンスを解釈できませんでした。",
                            statusCode: resp.StatusCode);
                    }
                    Log.Info("RegisterDevice --> " + parsed.Result);

                    result = parsed;
                    break;
                }

                // The error string is null when the body is not JSON or has no error property.
                var error = TryGetError(text);

                // 409 conflict_retry: 一時的競合 → 300ms 刻みで最大 3 回
                if (resp.StatusCode == System.Net.HttpStatusCode.Conflict
                    && error == "conflict_retry"
                    && attempt < MaxAttempts)
                {
                    // The wait grows with the attempt number: 300 ms after the first post and 600
                    // ms after the second. On the third post the attempt limit fails, so the error
                    // is thrown. Cancelling during the wait ends the call with
                    // OperationCanceledException.
                    await Task.Delay(TimeSpan.FromMilliseconds(300 * attempt), ct).ConfigureAwait(false);
                    attempt++;
                    continue;
                }

                // For example, a 500 reply with body {"error":"x"} gives "(HTTP 500, x)", and a
                // body that is not JSON gives "unknown".
                throw new DeviceRegisterException(
                    $"デバイス登録に失敗しました (HTTP {(int)resp.StatusCode}, {error ?? "unknown"})",
                    statusCode: resp.StatusCode,
                    errorCode: error);
            }
        }

        return result;
    }

    /// <summary>
    /// サーバー応答本文から error フィールドを取り出す。
    /// JSON でない・フィールドがない場合は null。
    /// </summary>
    /// <param name="text">サーバー応答本文。</param>
    /// <returns>error 文字列。取り出せなかった場合は null。</returns>
    private static string? TryGetError(string text)
    {
        // An empty or non-JSON body makes Parse throw a JsonException. It is caught below and
        // yields null.
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// 登録サーバー通信用の共有 <see cref="HttpClient"/>。
    /// タイムアウトは 15 秒。
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };
}
