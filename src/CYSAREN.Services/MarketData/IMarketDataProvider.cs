/*
 * Declares a market data source: name, priority, enabled flag, availability check, and per-ticker
 * lookups of quote, price, name, currency, market and ISIN that may return null.
 */
using CYSAREN.Domain.Entities;

namespace CYSAREN.Services.MarketData;

public interface IMarketDataProvider
{
    string Name { get; }
    int Priority { get; }
    bool IsEnabled { get; }

    Task<bool> IsAvailableAsync();
    Task<MarketQuote?> GetQuoteAsync(string ticker);
    Task<decimal?> GetLastPriceAsync(string ticker);
    Task<string?> GetCompanyNameAsync(string ticker);
    Task<string?> GetCurrencyAsync(string ticker);
    Task<string?> GetMarketAsync(string ticker);
    Task<string?> GetIsinAsync(string ticker);
}
