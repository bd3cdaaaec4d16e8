/*
 * Posts one report as JSON to a connection's endpoint with its key as a bearer token, and reads
 * back an UploadResult. Before sending, the player field is replaced by Connection.Name. Any
 * non-success status is turned into an HttpRequestException with a readable message.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Talteza.Watcher;

public sealed class ReplayClient : IDisposable
{
    /// <summary>
    /// Redirects are not followed, so a 3xx reply counts as non-success and shows its status code.
    /// Each request is limited to 12 seconds.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    { Timeout = TimeSpan.FromSeconds(12) };

    public async Task<UploadResult> SendAsync(Connection connection, Report report, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, connection.Endpoint)
        { Content = JsonContent.Create(report with { Player = Connection.Name(report, connection.Label) }, options: JsonFiles.Format) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", connection.Key);
        using var response = await _http.SendAsync(request, token);
        if (!response.IsSuccessStatusCode)
        {
            var message = response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => "Server rejected the replay key. Save the correct key and retry.",
                HttpStatusCode.NotFound => "Replay API was not found. Check the server address and update the site.",
                _ => $"Server returned HTTP {(int)response.StatusCode}.",
            };
            throw new HttpRequestException(message);
        }
        // A null body is turned into a JsonException rather than returned.
        return await response.Content.ReadFromJsonAsync<UploadResult>(JsonFiles.Format, token)
            ?? throw new System.Text.Json.JsonException("Server returned an empty replay result.");
    }

    public void Dispose() => _http.Dispose();
}
