using System;
using System.Threading.Tasks;
using Windows.Media.Core;
using Windows.Media.Streaming.Adaptive;
using Windows.Web.Http;

namespace lc4.Views.Controls;

public static class HlsPlaybackSourceFactory
{
    public static async Task<MediaSource?> CreateAsync(string manifestUrl, string cookieHeader)
    {
        var httpClient = new Windows.Web.Http.HttpClient();
        // TryAppendWithoutValidation skips header parsing, so a cookie string the strict parser
        // would reject is still sent with every manifest and segment request.
        httpClient
            .DefaultRequestHeaders
            .TryAppendWithoutValidation("Cookie", cookieHeader);

        var manifestUri = new Uri(manifestUrl);
        AdaptiveMediaSourceCreationResult creationResult;
        try
        {
            creationResult = await AdaptiveMediaSource.CreateFromUriAsync(
                manifestUri,
                httpClient
            );
        }
        catch
        {
            httpClient.Dispose();
            throw;
        }

        // Any non-success creation status yields null, so callers must handle a stream that could
        // not be opened. Only a created source keeps the client for its segment requests.
        if (creationResult.Status != AdaptiveMediaSourceCreationStatus.Success)
            httpClient.Dispose();
        return creationResult.Status != AdaptiveMediaSourceCreationStatus.Success
            ? null
            : MediaSource.CreateFromAdaptiveMediaSource(
                creationResult.MediaSource
            );
    }
}
