using CYSAREN.Domain.Entities;

namespace CYSAREN.Services.MarketData;

/// <summary>
/// Base de los proveedores REST de cotizaciones (Yahoo, Twelve Data, Finnhub): un HttpClient
/// compartido y una búsqueda que, si el proveedor no la ofrece, no devuelve nada.
/// </summary>
public abstract class RestMarketProvider : IMarketDataProvider
{
    /// <summary>
    /// Static in the base class, so all derived providers share one client instance and its
    /// User-Agent.
    /// </summary>
    private static readonly HttpClient _http = CreateClient();

    protected HttpClient Http => _http;

    public abstract string Name { get; }
    public abstract int Priority { get; }
    public abstract bool IsEnabled { get; }

    public abstract Task<bool> IsAvailableAsync();
    public abstract Task<MarketQuote?> GetQuoteAsync(string ticker);
    public abstract Task<decimal?> GetLastPriceAsync(string ticker);
    public abstract Task<string?> GetCompanyNameAsync(string ticker);
    public abstract Task<string?> GetCurrencyAsync(string ticker);
    public abstract Task<string?> GetMarketAsync(string ticker);
    public abstract Task<string?> GetIsinAsync(string ticker);

    /// <summary>
    /// Providers that offer search override this method. Otherwise search yields an empty list.
    /// </summary>
    public virtual Task<List<AssetSearchResult>> SearchAsync(string text)
        => Task.FromResult(new List<AssetSearchResult>());

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // Yahoo rechaza peticiones sin User-Agent de navegador.
        client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0 (CYSAREN Investor Suite)");
        return client;
    }
}
