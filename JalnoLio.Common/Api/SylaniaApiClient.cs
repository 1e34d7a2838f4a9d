using System.Net.Http.Json;
using JalnoLio.Common.Authentication;

namespace JalnoLio.Common.Api;

/// <summary>
/// Reads versions and their depots from the distribution server.
/// </summary>
public class SylaniaApiClient
{
    private readonly HttpClient _httpClient;

    public SylaniaApiClient(HttpClient httpClient, IAuthService authService)
    {
        _httpClient = httpClient;
        _httpClient.BaseAddress ??= BaseAddress;
    }

    /// <summary>
    /// The server that a client without a base address of its own talks to.
    /// </summary>
    public static Uri BaseAddress { get; set; } = new("http://localhost:9000/");

    public async Task<VersionsResponse> GetVersionsAsync()
    {
        return (await _httpClient.GetFromJsonAsync<VersionsResponse>("versions"))!;
    }

    public async Task<DepotsResponse> GetVersionDepotsAsync(string versionId)
    {
        return (await _httpClient.GetFromJsonAsync<DepotsResponse>($"versions/{Uri.EscapeDataString(versionId)}/depots"))!;
    }
}
