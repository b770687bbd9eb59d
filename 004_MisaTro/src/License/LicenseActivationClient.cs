/*
 * Performs online license activation against a JSON endpoint, turning server replies into
 * user-facing Japanese results. ActivateAsync validates the entered ID with LicenseId, then runs a
 * challenge/activate exchange: it fetches a nonce, signs a dotted message with the injected
 * IDeviceSigner, and posts the signed request. A 200 reply goes to SaveLicenseFile, which checks
 * the returned license with LicenseFileVerifier before writing it. Error replies go through
 * ErrorCode and MapError. Every request goes through PostAsync, which always yields a parsed
 * ApiResponse that the caller must dispose.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace MisaTro.License
{
    /// <summary>
    /// エンドユーザー向けのライセンス認証クライアント。
    /// challenge で取得した nonce 付きの署名済み JSON API 経由で認証を完了します(nonce は replay 防止用)。
    /// 戻り値のエラーコードは説明文に変換し、利用者がそのまま確認できる文面はC#側が持つ。
    /// </summary>
    public sealed class LicenseActivationClient : IDisposable
    {
        /// <summary>
        /// A single static HttpClient is shared by all instances, so Dispose below has nothing to
        /// release.
        /// </summary>
        static readonly System.Net.Http.HttpClient _http = new();

        private readonly Uri _endpoint;
        private readonly string _deviceId;
        private readonly IDeviceSigner _signer;
        private readonly string _publicKeyBase64;
        private readonly string _licenseFilePath;
        public LicenseActivationClient(
            string endpoint,
            string deviceId,
            string licenseFilePath,
            string publicKey,
            IDeviceSigner signer
        )
        {
            // Throws UriFormatException here, at construction, if the endpoint string is not an
            // absolute URI.
            _endpoint = new Uri(endpoint);
            _deviceId = deviceId;
            _licenseFilePath = licenseFilePath;
            _publicKeyBase64 = publicKey;
            _signer = signer;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// challenge/nonce + device署名付き JSON API でサーバーに登録し、
        /// 返されたライセンスファイルを保存する。
        /// </summary>
        public async Task<ActivationResult> ActivateAsync(string licenseIdInput, string fingerprint, CancellationToken ct = default)
        {
            // ---- ライセンスID入力 → サーバー送信用 JSON 本文の組み立て&送信 -----

            // license_id 整形 (入力をサニタイズ)
            if (!LicenseId.IsWellFormed(licenseIdInput, out var normalized))
            {
                return Fail(ActivationError.InvalidLicenseFormat,
                    "ライセンスIDの形式が正しくありません。入力内容をご確認ください。");
            }
            // IsWellFormed guarantees exactly 16 characters, so the four Substring calls cannot go
            // out of range. The ID is rebuilt in canonical form, for example "0123456789ABCDEF"
            // becomes "LC4-0123-4567-89AB-CDEF", so the server and the signed message see the same
            // text.
            var licenseId = $"LC4-{normalized.Substring(0, 4)}-{normalized.Substring(4, 4)}-{normalized.Substring(8, 4)}-{normalized.Substring(12, 4)}";

            try
            {
                // Each of the up to three rounds requests a fresh challenge, so a retry never
                // re-signs a nonce that was already used.
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    // 1) challenge
                    var challengeBody = new Dictionary<string, string>
                    {
                        ["action"] = "challenge",
                        ["device_id"] = _deviceId,
                    };
                    // Declared with `using` inside the loop, so each response document is disposed
                    // at the end of its iteration, including when `continue` runs.
                    using var ch = await PostAsync(challengeBody, ct);
                    if (ch.Status != HttpStatusCode.OK)
                        return MapError(ch);
                    // A 200 challenge reply must contain a string "nonce". Otherwise GetProperty
                    // throws, and that exception is not among those caught below.
                    var nonce = ch.Doc.RootElement.GetProperty("nonce").GetString()!;

                    // 2) activate (署名は activate.<nonce>.<device>.<license>.<fingerprint> の UTF-8)
                    var message = $"activate.{nonce}.{_deviceId}.{licenseId}.{fingerprint}";
                    // The signer returns raw bytes, which are Base64-encoded so they can travel as
                    // a JSON string.
                    var signature = Convert.ToBase64String(_signer.SignData(Encoding.UTF8.GetBytes(message)));
                    var body = new Dictionary<string, string>
                    {
                        ["action"] = "activate",
                        ["device_id"] = _deviceId,
                        ["nonce"] = nonce,
                        ["license_id"] = licenseId,
                        ["fingerprint"] = fingerprint,
                        ["signature"] = signature,
                    };

                    using var act = await PostAsync(body, ct);
                    if (act.Status == HttpStatusCode.OK)
                        return SaveLicenseFile(act, fingerprint);
                    // Only the "conflict_retry" code leads to a retry. Every other non-200 reply
                    // ends the call at once through MapError.
                    if (ErrorCode(act) == "conflict_retry")  // サーバー側の競合:再試行
                    {
                        // The back-off grows linearly: 500 ms, then 1000 ms, then 1500 ms.
                        // Cancelling ct during the wait throws, and the filter below does not
                        // catch that.
                        await Task.Delay(500 * (attempt + 1), ct);
                        continue;
                    }
                    return MapError(act);
                }
                // Reached only when all three activate attempts answered "conflict_retry".
                return Fail(ActivationError.Busy, "サーバーが混み合っています。しばらくしてからもう一度お試しください。");
            }
            catch (HttpRequestException)
            {
                return Fail(ActivationError.Network,
                    "サーバーに接続できませんでした。インターネット接続をご確認ください。");
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // The filter separates a timeout (the token was not cancelled) from caller
                // cancellation, which propagates to the caller unhandled.
                return Fail(ActivationError.Network,
                    "サーバーからの応答がありませんでした。時間をおいて再度お試しください。");
            }
        }

        // サーバー応答の license_file を「自己検証してからアトミックに保存」する。
        private ActivationResult SaveLicenseFile(ApiResponse act, string fingerprint)
        {
            // GetRawText keeps the license_file object exactly as the server sent it, so the bytes
            // verified are the bytes written.
            var rawLicenseJson = act.Doc.RootElement.GetProperty("license_file").GetRawText();

            // 公開鍵で自己検証する(邪悪な/誤ったサーバーから署名できない不正ファイルを保存させない)。
            var verified = LicenseFileVerifier.VerifyJson(rawLicenseJson, _publicKeyBase64, _deviceId, fingerprint);
            // Any result other than Valid, such as WrongFingerprint, is reported as a server
            // error, and nothing is written to disk.
            if (verified.Check != LicenseCheck.Valid)
                return Fail(ActivationError.Server, $"ライセンスファイルを検証できませんでした ({verified.Check})。サポートへご連絡ください。");

            Directory.CreateDirectory(Path.GetDirectoryName(_licenseFilePath)!);
            // Writing to a ".tmp" sibling and then moving it over the target means readers see
            // either the old file or the complete new one, never a partly written file.
            var tmp = _licenseFilePath + ".tmp";
            // UTF-8, BOMなし
            File.WriteAllText(tmp, rawLicenseJson, new UTF8Encoding(false));
            File.Move(tmp, _licenseFilePath, overwrite: true);

            // An optional "result" string from the reply is passed through unchanged, or null when
            // the field is absent.
            var result = act.Doc.RootElement.TryGetProperty("result", out var r) ? r.GetString() : null;
            return new ActivationResult(true, ActivationError.None, "ライセンス認証が完了しました。",
                verified.Tier, result);
        }

        // JSON POST。エラー本文もパースして返す(HTTP ステータスとエラーコードの両方を使うため)。
        // 戻り値の Dispose で解析済みJSONを解放する。
        private async Task<ApiResponse> PostAsync(
                Dictionary<string, string> body,
                CancellationToken ct
            )
        {
            // The body is a flat JSON object of string fields.
            using var content = new StringContent(
                JsonSerializer.Serialize(body),
                Encoding.UTF8,
                "application/json"
            );
            // No status check is made here, so 4xx and 5xx replies come back as responses and are
            // not thrown as errors.
            using var resp = await _http.PostAsync(_endpoint, content, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(text);
            }
            catch (JsonException)
            {
                // Substituting an empty object makes ErrorCode return null, so MapError falls
                // through to its status-based cases.
                doc = JsonDocument.Parse("{}");   // 非JSON応答(代理/HTML等)は安全に空扱い
            }
            return new ApiResponse(resp.StatusCode, doc);
        }

        /// <summary>
        /// Owns the parsed JsonDocument, whose pooled memory is released through Dispose.
        /// </summary>
        private sealed class ApiResponse : IDisposable
        {
            public ApiResponse(HttpStatusCode status, JsonDocument doc)
            { Status = status; Doc = doc; }
            public HttpStatusCode Status { get; }
            public JsonDocument Doc { get; }
            public void Dispose() => Doc.Dispose();
        }

        /// <summary>
        /// Returns null when the root is not a JSON object or has no "error" property.
        /// </summary>
        private static string? ErrorCode(ApiResponse r)
            => r.Doc.RootElement.ValueKind == JsonValueKind.Object
               && r.Doc.RootElement.TryGetProperty("error", out var e)
               ? e.GetString() : null;

        // サーバーのエラーコードを利用者向けの日本語に変換する。
        private static ActivationResult MapError(ApiResponse r)
        {
            // Known codes are matched first. After them comes an HTTP 429 with an unknown code,
            // and anything else becomes Server. For example, a 500 reply with no code gives the
            // message "(500 )".
            return ErrorCode(r) switch
            {
                "invalid_license" => Fail(ActivationError.InvalidLicense,
                    "このライセンスIDは登録されていません。ご確認ください。"),
                "license_revoked" => Fail(ActivationError.LicenseRevoked,
                    "このライセンスは無効になっています。サポートへご連絡ください。"),
                "license_in_use" => Fail(ActivationError.LicenseInUse,
                    "このライセンスIDは別のPCで使用されています(1PCにつき1ライセンスです)。"),
                "fingerprint_mismatch" => Fail(ActivationError.FingerprintMismatch,
                    "このPCの構成が認証時から変わっています。サポートへご連絡ください。"),
                "device_has_other_license" => Fail(ActivationError.DeviceHasOtherLicense,
                    "このPCには既に別のライセンスIDが登録されています。"),
                "device_not_registered" => Fail(ActivationError.DeviceNotRegistered,
                    "このPCがサーバーに登録されていません。アプリを再起動してからお試しください。"),
                "revoked" => Fail(ActivationError.DeviceRevoked,
                    "このPCは利用できない状態です。サポートへご連絡ください。"),
                "too_many_requests" => Fail(ActivationError.TooManyRequests,
                    "試行回数が多すぎます。しばらくしてからお試しください。"),
                _ when r.Status == HttpStatusCode.TooManyRequests => Fail(ActivationError.TooManyRequests,
                    "試行回数が多すぎます。しばらくしてからお試しください。"),
                _ => Fail(ActivationError.Server,
                    $"サーバーでエラーが発生しました ({(int)r.Status} {ErrorCode(r)})。"),
            };
        }

        /// <summary>
        /// Failures always carry no tier and no result.
        /// </summary>
        private static ActivationResult Fail(
            ActivationError e,
            string message
        ) => new ActivationResult(false, e, message, null, null);
    }

    /// <summary>
    /// None marks success. CouldNotGetFingerprint, CouldNotRegisterDevice and DeviceKeyError are
    /// produced by LicenseManager, not by this client.
    /// </summary>
    public enum ActivationError
    {
        None,
        InvalidLicenseFormat,
        InvalidLicense,
        LicenseRevoked,
        LicenseInUse,
        FingerprintMismatch,
        DeviceHasOtherLicense,
        DeviceNotRegistered,
        DeviceRevoked,
        TooManyRequests,
        Busy,
        Network,
        Server,
        CouldNotGetFingerprint,
        CouldNotRegisterDevice,
        DeviceKeyError,
    }
}
