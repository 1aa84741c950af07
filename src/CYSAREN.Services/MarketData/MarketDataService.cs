using CYSAREN.Services.MarketServices;

namespace CYSAREN.Services.MarketData;

/// <summary>
/// Punto de entrada de las cotizaciones: consulta los proveedores registrados por prioridad
/// (Yahoo, TwelveData, Finnhub, Alpha Vantage, EODHD) y devuelve la primera cotización válida.
/// Omite los proveedores desactivados, sin clave o con el circuito abierto; guarda la
/// cotización en la caché de mercado y en la tabla colectiva de precios, y si ningún proveedor
/// responde recurre al último precio guardado en esa tabla.
/// </summary>
public sealed class MarketDataService
{
    /// <summary>
    /// Process-wide singleton, so the provider list is built only once.
    /// </summary>
    private static readonly MarketDataService _instance = new();
    public static MarketDataService Instance => _instance;

    private readonly List<IMarketDataProvider> _providers;

    private MarketDataService()
    {
        // Highest Priority comes first. OrderByDescending is stable, so ties keep the order listed
        // here.
        _providers = new List<IMarketDataProvider>
        {
            new YahooFinanceProvider(),
            new TwelveDataProvider(),
            new FinnhubProvider(),
            new AlphaVantageProvider(),
            new EodHdProvider()
        }
        .OrderByDescending(p => p.Priority)
        .ToList();
    }

    /// <summary>
    /// Cotización del ticker. Con <paramref name="forceRefresh"/> = false vale la de la caché de mercado
    /// si sigue vigente; con true se pide siempre a los proveedores.
    /// </summary>
    public async Task<MarketQuote> GetQuoteAsync(string ticker, bool forceRefresh)
    {
        // Only trimmed here. Case is left to the cache and the providers.
        ticker = ticker?.Trim() ?? string.Empty;
        if (ticker.Length == 0)
            return MarketQuote.CreateError("CYSAREN", "EMPTY_TICKER", "Ticker vacío.");

        if (!forceRefresh && MarketCacheService.Instance.TryGetQuote(ticker, out var cached))
            return cached;

        // Fallo de un proveedor = no cotizar un ticker que otro sí cotiza; un ticker inexistente no abre circuitos.
        var failed = new List<string>();
        foreach (var provider in _providers)
        {
            // Disabled providers and open circuits are skipped without counting as failures.
            if (!provider.IsEnabled || !CircuitBreaker.Instance.CanExecute(provider.Name))
                continue;

            if (!await provider.IsAvailableAsync())
                continue;

            MarketQuote? quote = null;
            try
            {
                quote = await provider.GetQuoteAsync(ticker);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"MarketDataService: {provider.Name} falló con {ticker}: {ex.Message}");
            }

            // A quote counts only with Success and a price above zero.
            if (quote is { Success: true, LastPrice: > 0 })
            {
                CircuitBreaker.Instance.RegisterSuccess(provider.Name);
                failed.ForEach(CircuitBreaker.Instance.RegisterFailure);
                MarketCacheService.Instance.StoreQuote(quote);
                StoredPriceService.Instance.RememberInBackground(quote);
                return quote;
            }

            failed.Add(provider.Name);
        }

        // Ningún proveedor en vivo: último precio de la tabla colectiva.
        var stored = await StoredPriceService.Instance.TryGetAsync(ticker);
        // The stored price may be up to 30 days old. It is returned without being put in the
        // market cache.
        if (stored is not null)
            return stored;

        return MarketQuote.CreateError("CYSAREN", "NOT_FOUND", $"Ningún proveedor devolvió cotización para {ticker}.");
    }
}
