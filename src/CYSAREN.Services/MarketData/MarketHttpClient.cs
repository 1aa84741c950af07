namespace CYSAREN.Services.MarketData;

/// <summary>
/// Cliente HTTP compartido por los proveedores que consultan por URL con la clave en la query
/// (Alpha Vantage, EODHD, FRED).
/// </summary>
public sealed class MarketHttpClient
{
    /// <summary>
    /// Shared 20 s client. GetStringAsync throws on a non-success status, so callers must handle
    /// HTTP errors.
    /// </summary>
    private static readonly HttpClient _client = CreateClient();

    public Task<string> GetStringAsync(string url, CancellationToken cancellationToken = default) =>
        _client.GetStringAsync(url, cancellationToken);

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.Add("User-Agent", "CYSAREN Investor Suite/1.0");
        return client;
    }
}
