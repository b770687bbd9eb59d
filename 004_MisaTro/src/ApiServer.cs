/*
 * Posts objects as indented JSON to paths under the base address in Url, using one HttpClient for
 * all calls. A call made before Url is set throws before any request goes out, and any status
 * outside 200-299 becomes an exception.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace MisaTro;

public static class ApiServer
{
    private static readonly HttpClient _httpClient = new HttpClient();

    public static string Url { get; set; } = string.Empty;

    private static string CreateFullUrl(string path)
    {
        if (string.IsNullOrEmpty(Url))
        {
            throw new InvalidOperationException("Url is not set!");
        }

        // 先頭の '/'を除去してスラッシュを付けて連結
        var cleanPath = path.TrimStart('/');
        return $"{Url}/{cleanPath}";
    }

    public static async Task PostJsonAsync(string path, object body, CancellationToken ct = default)
    {
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
        };

        using var response = await _httpClient.PostAsJsonAsync(CreateFullUrl(path), body, options, ct);

        response.EnsureSuccessStatusCode(); // 200-299以外は例外発生
    }
}
