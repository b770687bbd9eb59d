// Copy of 004_MisaTro/src/TelteVan/BoxSignIn.2.cs in dorvovik's namespace (the same sign-in client serves both processes).
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Amazon.Runtime;

namespace dorvovik.TelteVan;

// ボックスサインインAPIからAWSの一時認証情報を取得し、AWSSDK のクライアントに渡す AWSCredentials 実装。
//
// 使い方（AmazonS3Client(AWSCredentials, ...) 等の AWSSDK クライアントのコンストラクタに渡す）:
//
//   var signIn = new BoxSignIn(new BoxSignInOptions
//   {
//       DeviceId    = "<device_id>",
//       SignBase64  = m => <デバイスキーで署名した base64>,
//   });
//   var s3Client = new AmazonS3Client(signIn, Amazon.RegionEndpoint.APNortheast1);
//
//   // 引数 message は "<nonce>.<device_id>" 。それをデバイスキーで署名し base64 にして返すこと。
//   // CameraNo を指定した場合、署名メッセージは "<nonce>.<device_id>.<camera_no>" になる。
//
//   // サインインは任意のタイミングで行える（省略時は AWSCredentials の使用時に行う）:
//   // BoxSession session = await signIn.SignInAsync();
//
// リトライ方針: 5xx・429・408・タイムアウト・ネットワークエラーは指数バックオフで再試行し、それ以外のHTTPエラーはそのまま例外にする。
// credentials で 401 の場合は一度だけ challenge からやり直す。
// 同時に並んだ呼び出しはゲートで直列化し、多重サインインを避ける。


public sealed class BoxSignIn : AWSCredentials, IDisposable
{
  private readonly BoxSignInOptions _o;
  private readonly HttpClient _http;
  private readonly bool _ownsHttp;
  private readonly SemaphoreSlim _gate = new(1, 1);
  /// <summary>
  /// Volatile so the fast path in GetSessionAsync can read the latest state without taking the
  /// gate. Session and refresh time live in one State object, so one write swaps both.
  /// </summary>
  private volatile State? _state;
  /// <summary>
  /// Only read or written while _gate is held.
  /// </summary>
  private DateTime _retryNotBeforeUtc = DateTime.MinValue; // 更新失敗直後の再試行抑止（FailedRefreshRetryInterval）
  private bool _disposed;

  public BoxSignIn(BoxSignInOptions options, HttpClient? httpClient = null)
  {
    ArgumentNullException.ThrowIfNull(options);
    if (!Uri.TryCreate(options.Endpoint, UriKind.Absolute, out var eu) || (eu.Scheme != Uri.UriSchemeHttps && eu.Scheme != Uri.UriSchemeHttp))
      throw new ArgumentException("Endpoint は http(s) のURLで指定してください。", nameof(options));
    if (string.IsNullOrWhiteSpace(options.DeviceId))
      throw new ArgumentException("DeviceId を指定してください。", nameof(options));
    if (options.SignBase64 == null)
      throw new ArgumentException("SignBase64 を指定してください。", nameof(options));
    // A null CameraNo signs in for the whole device. Zero is a valid camera number.
    if (options.CameraNo is { } n && n < 0)
      throw new ArgumentException("CameraNo は0以上で指定してください。", nameof(options));
    if (options.MaxAttempts < 1)
      throw new ArgumentException("MaxAttempts は1以上で指定してください。", nameof(options));
    // Min must not exceed Max, or the random margin drawn in Store would fall below Min.
    if (options.RefreshMarginMin > options.RefreshMarginMax)
      throw new ArgumentException("RefreshMarginMin は RefreshMarginMax 以下にしてください。", nameof(options));
    _o = options;
    if (httpClient == null)
    {
      // Pooled connections are recycled every 5 minutes, so DNS changes on the endpoint take
      // effect.
      _http = new HttpClient(new SocketsHttpHandler
      {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
      });
      // Only a client created here is disposed in Dispose. A client passed in by the caller stays
      // the caller's to dispose.
      _ownsHttp = true;
    }
    else
    {
      _http = httpClient;
    }
  }

  /// <summary>現在キャッシュされているセッション（未サインインなら null）。</summary>
  public BoxSession? Current => _state?.Session;

  /// <summary>サインインまたは認証情報の更新が行われるたびに発火する。</summary>
  public event Action<BoxSession>? SessionRefreshed;

  /// <summary>キャッシュされているセッションを返す。更新時刻を過ぎていれば（同時に呼ばれた場合はまとめて）サインインする。</summary>
  public async Task<BoxSession> GetSessionAsync(CancellationToken ct = default)
  {
    var st = _state;
    // Lock-free fast path. It is taken for every call until RefreshAtUtc passes.
    if (st != null && DateTime.UtcNow < st.RefreshAtUtc)
      return st.Session;
    await _gate.WaitAsync(ct).ConfigureAwait(false);
    try
    {
      st = _state; // ゲート取得前に別の呼び出しが更新した可能性
      var now = DateTime.UtcNow;
      if (st != null && now < st.RefreshAtUtc)
        return st.Session;
      // After a failed refresh, callers get the old session until _retryNotBeforeUtc, as long as
      // it has not entered the expiry safety margin.
      if (st != null && now < _retryNotBeforeUtc && IsUsable(st.Session, now))
        return st.Session; // 直近の更新が失敗したばかり: 使えるセッションをそのまま返す
      try
      {
        // If this fails while the old session is still usable, the catch below returns the old
        // session. Cancellation, or having no usable session, lets the error propagate.
        return await SignInCoreAsync(ct).ConfigureAwait(false);
      }
      catch (Exception ex) when (ex is not OperationCanceledException && st != null && IsUsable(st.Session, DateTime.UtcNow))
      {
        // 使えるセッションが残っているなら更新失敗で呼び出し元を止めない（再試行は FailedRefreshRetryInterval 後）
        _retryNotBeforeUtc = DateTime.UtcNow + _o.FailedRefreshRetryInterval;
        Log($"認証情報の更新に失敗しました。現在の認証情報で続けます: {ex.Message}");
        return st.Session;
      }
    }
    finally
    {
      _gate.Release();
    }
  }

  /// <summary>常に新しくサインインし、キャッシュを差し替える。</summary>
  public async Task<BoxSession> SignInAsync(CancellationToken ct = default)
  {
    await _gate.WaitAsync(ct).ConfigureAwait(false);
    try
    {
      return await SignInCoreAsync(ct).ConfigureAwait(false);
    }
    finally
    {
      _gate.Release();
    }
  }

  public override async Task<ImmutableCredentials> GetCredentialsAsync()
  {
    var session = await GetSessionAsync().ConfigureAwait(false);
    return session.ToImmutableCredentials();
  }

  /// <summary>同期インターフェースからの問い合わせはネットワーク要求を伴うため、スレッドプールに逃がす。</summary>
  public override ImmutableCredentials GetCredentials() =>
      Task.Run(() => GetCredentialsAsync()).GetAwaiter().GetResult();

  public void Dispose()
  {
    if (_disposed)
      return;
    _disposed = true;
    if (_ownsHttp)
      _http.Dispose();
    _gate.Dispose();
  }

  /// <summary>
  /// Example: expiration 12:00 with a 5-minute ExpirySafetyMargin means the session is usable until
  /// 11:55 UTC.
  /// </summary>
  private bool IsUsable(BoxSession session, DateTime nowUtc) =>
      nowUtc < session.ExpirationUtc - _o.ExpirySafetyMargin;

  /// <summary>
  /// Every failure uses one of MaxAttempts, including the one stale-nonce retry. The last error is
  /// rethrown as is.
  /// </summary>
  private async Task<BoxSession> SignInCoreAsync(CancellationToken ct)
  {
    var staleNonceRetries = 0;
    for (var attempt = 1; ; attempt++)
    {
      ct.ThrowIfCancellationRequested();
      try
      {
        var session = await ChallengeAndCredentialsAsync(ct).ConfigureAwait(false);
        Store(session);
        Log($"サインインしました: {session}");
        return session;
      }
      catch (BoxSignInException ex)
      {
        var nonceRetry = false;
        if (!ex.IsTransient && ex.IsUnauthorized && ex.Step == "credentials")
        {
          // challenge 後に別のサインインが nonce を使い切った場合など。challenge からやり直せば通ることがある
          staleNonceRetries++;
          // Only the first 401 at the credentials step is retried. A second 401 is thrown, unless
          // another check makes it transient.
          nonceRetry = staleNonceRetries <= 1;
        }
        if ((!ex.IsTransient && !nonceRetry) || attempt >= _o.MaxAttempts)
          throw;
        var delay = Backoff(attempt);
        Log($"サインインに失敗しました({ex.Step}: {ex.ErrorCode ?? ex.Message})。{delay.TotalSeconds:F1}秒後に再試行します ({attempt}/{_o.MaxAttempts})");
        await Task.Delay(delay, ct).ConfigureAwait(false);
      }
    }
  }

  private async Task<BoxSession> ChallengeAndCredentialsAsync(CancellationToken ct)
  {
    var challenge = await PostAsync<ChallengeRequest, ChallengeResponse>("challenge", new ChallengeRequest{DeviceId = _o.DeviceId}, ct)
        .ConfigureAwait(false);
    if (string.IsNullOrEmpty(challenge.Nonce))
      throw new BoxSignInException("challenge: nonce がありません。", "challenge", HttpStatusCode.OK, "invalid_response");
    // The server expects "<nonce>.<device_id>", with ".<camera_no>" appended when CameraNo is set.
    // This must match CredentialsRequest.
    var message = challenge.Nonce + "." + _o.DeviceId;
    if (_o.CameraNo is { } cameraNo)
      message += "." + cameraNo.ToString(CultureInfo.InvariantCulture); // カメラ単位で認証する場合
    string signature;
    try
    {
      signature = _o.SignBase64(message);
    }
    catch (Exception ex) when (ex is not OperationCanceledException)
    {
      // A signing failure has no HTTP status and is not transient, so it is never retried.
      throw new BoxSignInException("署名に失敗しました。デバイスキーが作成されていない可能性があります(管理者権限で 'EllefenKeyTool init')。",
          "sign", null, "sign_failed", inner: ex);
    }
    var credentials = await PostAsync<CredentialsRequest, CredentialsResponse>("credentials",
        new CredentialsRequest
        {
          DeviceId = _o.DeviceId,
          Nonce = challenge.Nonce,
          Signature = signature,
          CameraNo = _o.CameraNo,
        }, ct).ConfigureAwait(false);
    // Every field is required. A partial response becomes a non-transient invalid_response and is
    // not retried.
    if (string.IsNullOrEmpty(credentials.AccessKeyId) ||
        string.IsNullOrEmpty(credentials.SecretAccessKey) ||
        string.IsNullOrEmpty(credentials.SessionToken) ||
        credentials.Expiration == null ||
        string.IsNullOrEmpty(credentials.QueueName) ||
        string.IsNullOrEmpty(credentials.QueueUrl))
    {
      throw new BoxSignInException("credentials: 応答の内容が不足しています。", "credentials", HttpStatusCode.OK, "invalid_response");
    }
    // Expiration is normalised to UTC because every comparison uses DateTime.UtcNow.
    return new BoxSession(
        credentials.AccessKeyId, credentials.SecretAccessKey, credentials.SessionToken,
        credentials.Expiration.Value.ToUniversalTime(), credentials.QueueName, credentials.QueueUrl);
  }

  /// <summary>
  /// Example: with a 5–10 minute margin and a 60-minute lifetime, refresh falls 50–55 minutes in.
  /// With an 8-minute lifetime the margin is capped at 4 minutes. An already expired session gets a
  /// refresh time in the past, so the next call signs in again.
  /// </summary>
  private void Store(BoxSession session)
  {
    var now = DateTime.UtcNow;
    var remaining = session.ExpirationUtc - now;
    // 残り時間の定率ではなく、RefreshMarginMin～RefreshMarginMax の範囲でランダムな固定幅の余裕を置いて更新する。
    var margin = TimeSpan.FromSeconds(
        _o.RefreshMarginMin.TotalSeconds +
        Random.Shared.NextDouble() * (_o.RefreshMarginMax - _o.RefreshMarginMin).TotalSeconds);
    if (remaining > TimeSpan.Zero && margin > remaining / 2)
      margin = remaining / 2;    // 短い寿命に対しては半分までに抑える
    // A fresh session ends any hold-off left by an earlier failed refresh.
    _retryNotBeforeUtc = DateTime.MinValue;
    _state = new State(session, session.ExpirationUtc - margin);
    try
    {
      // Handlers run synchronously while _gate is held. Calling SignInAsync from a handler would
      // wait on the gate forever.
      SessionRefreshed?.Invoke(session);
    }
    catch
    {
      // 購読側の失敗でサインインまで失敗させない
    }
  }

  /// <summary>
  /// Example with RetryBaseDelay 1 s and RetryMaxDelay 30 s: attempt 1 waits 0.5–1 s, attempt 4
  /// waits 4–8 s, and attempt 6 onward is capped at 15–30 s.
  /// </summary>
  private TimeSpan Backoff(int attempt)
  {
    var seconds = Math.Min(_o.RetryMaxDelay.TotalSeconds, _o.RetryBaseDelay.TotalSeconds * Math.Pow(2, attempt - 1));
    return TimeSpan.FromSeconds(seconds * (0.5 + Random.Shared.NextDouble() * 0.5)); // 50%～100%のジッター
  }

  private void Log(string message)
  {
    try
    {
      _o.Log?.Invoke($"[BoxSignIn {_o.DeviceId}{(_o.CameraNo is { } c ? "-" + c : "")}] {message}");
    }
    catch
    {
      // ログ出力の失敗で処理を止めない
    }
  }

  // ---- HTTP ----

  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    PropertyNameCaseInsensitive = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
  };

  private async Task<TRes> PostAsync<TReq, TRes>(string step, TReq body, CancellationToken ct)
      where TRes : class
  {
    // The timeout covers both sending the request and reading the body.
    using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
    timeoutCts.CancelAfter(_o.RequestTimeout);
    HttpStatusCode status;
    string text;
    try
    {
      using var request = new HttpRequestMessage(HttpMethod.Post, _o.Endpoint);
      request.Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json");
      using var response = await _http.SendAsync(request, timeoutCts.Token).ConfigureAwait(false);
      status = response.StatusCode;
      text = await response.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);
    }
    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
    {
      // The caller's own cancellation is excluded by the filter and propagates as
      // OperationCanceledException. Only the internal timeout is turned into a transient error.
      throw new BoxSignInException($"{step}: タイムアウトしました。", step, null, "timeout", isTransient: true);
    }
    catch (Exception ex) when (ex is HttpRequestException or IOException)
    {
      throw new BoxSignInException($"{step}: 通信に失敗しました: {ex.Message}", step, null, "network", isTransient: true, inner: ex);
    }

    // Only 200 counts as success. Any other 2xx status goes to the error path as non-transient.
    if (status == HttpStatusCode.OK)
    {
      try
      {
        // A literal JSON null body deserialises to null and is reported as invalid_response.
        var parsed = JsonSerializer.Deserialize<TRes>(text, JsonOptions);
        if (parsed != null)
          return parsed;
      }
      catch (JsonException)
      {
        // 応答が想定外の形式
      }
      throw new BoxSignInException($"{step}: 応答を読み取れませんでした。", step, status, "invalid_response");
    }

    // エラー応答: { "error": code } か { "message": "..." }
    var errorCode = TryReadErrorCode(text);
    // 429, 408 and every 5xx are retried. All other statuses fail at once.
    var transient = status == HttpStatusCode.TooManyRequests ||
                    status == HttpStatusCode.RequestTimeout ||
                    (int)status >= 500;
    // TrimEnd drops the trailing space when there is no error code.
    throw new BoxSignInException($"{step}: HTTP {(int)status} {errorCode}".TrimEnd(), step, status, errorCode, transient);
  }

  /// <summary>
  /// "error" wins over "message". Empty text, non-JSON text or a non-object root all return null.
  /// </summary>
  private static string? TryReadErrorCode(string text)
  {
    try
    {
      using var doc = JsonDocument.Parse(text);
      if (doc.RootElement.ValueKind != JsonValueKind.Object)
        return null;
      if (doc.RootElement.TryGetProperty("error", out var code) && code.ValueKind == JsonValueKind.String)
        return code.GetString();
      if (doc.RootElement.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String)
        return message.GetString();
    }
    catch (JsonException)
    {
      // JSONでない応答
    }
    return null;
  }

  private sealed class State
  {
    public State(BoxSession session, DateTime refreshAtUtc)
    {
      Session = session;
      RefreshAtUtc = refreshAtUtc;
    }

    public BoxSession Session { get; }
    public DateTime RefreshAtUtc { get; }
  }

  // ---- API本体の型 ----

  private sealed class ChallengeRequest
  {
    /// <summary>
    /// Every step posts to the same Endpoint, so this field tells the server which step is meant.
    /// </summary>
    [JsonPropertyName("action")]
    public string Action { get; set; } = "challenge";
    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = "";
  }

  private sealed class ChallengeResponse
  {
    [JsonPropertyName("nonce")]
    public string? Nonce { get; set; }
  }

  private sealed class CredentialsRequest
  {
    [JsonPropertyName("action")]
    public string Action { get; set; } = "credentials";
    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = "";
    [JsonPropertyName("nonce")]
    public string Nonce { get; set; } = "";
    [JsonPropertyName("signature")]
    public string Signature { get; set; } = "";
    /// <summary>
    /// Left out of the JSON when null because of WhenWritingNull.
    /// </summary>
    [JsonPropertyName("camera_no")]
    public int? CameraNo { get; set; }
  }

  private sealed class CredentialsResponse
  {
    [JsonPropertyName("access_key_id")]
    public string? AccessKeyId { get; set; }
    [JsonPropertyName("secret_access_key")]
    public string? SecretAccessKey { get; set; }
    [JsonPropertyName("session_token")]
    public string? SessionToken { get; set; }
    [JsonPropertyName("expiration")]
    public DateTime? Expiration { get; set; }
    [JsonPropertyName("queue_name")]
    public string? QueueName { get; set; }
    [JsonPropertyName("queue_url")]
    public string? QueueUrl { get; set; }
  }
}
