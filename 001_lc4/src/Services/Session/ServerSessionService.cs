/*
 * Keeps one cookie-backed HTTP session with a server: the handler shares the cookie container, so
 * cookies from the login POST go out on later HttpClient requests. LoginAsync sets IsLoggedIn only
 * on a 200 reply, and LogoutAsync and MarkSessionExpired clear it.
 */
using System.Net;

using lc4.Exceptions;

namespace lc4.Services.Session;

public class ServerSessionService : IDisposable {
    private readonly HttpClientHandler _handler;
    private readonly CookieContainer _cookies = new();

    public string BaseUrl { get; }
    public bool IsLoggedIn { get; private set; }
    public HttpClient HttpClient { get; }
    public CookieContainer Cookies => _cookies;

    public ServerSessionService(string baseUrl) {
        BaseUrl = baseUrl;

        // Redirects are not followed, so a login answered with a redirect returns a 3xx status and
        // fails.
        _handler = new HttpClientHandler {
            CookieContainer = _cookies,
            UseCookies = true,
            AllowAutoRedirect = false
        };

        HttpClient = new HttpClient(_handler) {
            BaseAddress = new Uri(baseUrl)
        };
    }

    public async Task LoginAsync(string username, string password, CancellationToken ct = default) {
        IsLoggedIn = false;

        var form = new Dictionary<string, string> {
            ["username"] = username,
            ["password"] = password
        };

        using var resp = await HttpClient.PostAsync("/login", new FormUrlEncodedContent(form), ct);

        // Any non-200 status, even another 2xx, throws, and IsLoggedIn stays false because it was
        // cleared first.
        if (resp.StatusCode != HttpStatusCode.OK) {
            throw new LoginFailedException();
        }

        IsLoggedIn = true;
    }

    public async Task LogoutAsync(CancellationToken ct = default) {
        try {
            using var resp = await HttpClient.GetAsync("/logout", ct);
        } catch {
            // ignore
        } finally {
            // Runs in finally, so local cookies expire even when the logout request fails or is
            // cancelled.
            foreach (Cookie cookie in _cookies.GetCookies(new Uri(BaseUrl))) {
                cookie.Expired = true;
            }
            IsLoggedIn = false;
        }
    }

    public void MarkSessionExpired() {
        IsLoggedIn = false;
    }

    public string GetCookieHeader() {
        return _cookies.GetCookieHeader(new Uri(BaseUrl));
    }

    public void Dispose() {
        HttpClient.Dispose();
        _handler.Dispose();
    }
}
