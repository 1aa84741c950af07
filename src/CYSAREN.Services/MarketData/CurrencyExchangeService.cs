using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CYSAREN.Services.MarketData;

/// <summary>
/// Process-wide singleton. Cached rates live for the whole process and are shared by every caller,
/// and nothing shown ever evicts them.
/// </summary>
public sealed class CurrencyExchangeService
{
    private readonly HistoricalMarketDataService _historicalService =
        new();

    private readonly ConcurrentDictionary<string, decimal> _cache =
        new();

    private static readonly CurrencyExchangeService _instance =
        new();

    public static CurrencyExchangeService Instance => _instance;

    /// <summary>
    /// Obtiene el tipo de cambio histórico para convertir 1 unidad de
    /// <paramref name="fromCurrency"/> a <paramref name="toCurrency"/> en la fecha indicada.
    /// Devuelve el último precio disponible en días anteriores.
    /// Retorna 1m si la conversión no es necesaria o no hay datos disponibles.
    /// </summary>
    public async Task<decimal> GetHistoricalRateAsync(
        string fromCurrency,
        string toCurrency,
        DateTime date,
        CancellationToken cancellationToken = default)
    {
        var from = NormalizeCurrency(fromCurrency);
        var to   = NormalizeCurrency(toCurrency);

        // Normalization makes " eur" and "EUR" equal, so a same-currency or blank pair returns 1
        // without any network call.
        if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to) || from == to)
            return 1m;

        // The key is the pair plus the calendar day, e.g. "EURUSD_" followed by yyyyMMdd. Times on
        // the same day share one entry. PrefetchAsync builds the same format, so the two must
        // change together.
        var cacheKey = $"{from}{to}_{date:yyyyMMdd}";
        if (_cache.TryGetValue(cacheKey, out var cached))
            return cached;

        var rate = await FetchRateAsync(from, to, date, cancellationToken);
        // El 1 de respaldo (sin datos) no se guarda: la próxima consulta lo reintenta.
        if (rate != 1m)
            _cache[cacheKey] = rate;

        return rate;
    }

    /// <summary>
    /// Precarga todos los tipos de cambio necesarios para un conjunto de fechas en un solo
    /// batch de descarga. Los días sin dato exacto se completan con el último hábil anterior.
    /// </summary>
    public async Task PrefetchAsync(
        string fromCurrency,
        string toCurrency,
        IEnumerable<DateTime> dates,
        CancellationToken cancellationToken = default)
    {
        var from = NormalizeCurrency(fromCurrency);
        var to   = NormalizeCurrency(toCurrency);

        if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to) || from == to)
            return;

        // Dates are reduced to their day and de-duplicated, and cached ones are skipped. After
        // OrderBy, pending[0] is the earliest date and pending[^1] the latest.
        var pending = dates
            .Select(d => d.Date)
            .Distinct()
            .Where(d => !_cache.ContainsKey($"{from}{to}_{d:yyyyMMdd}"))
            .OrderBy(d => d)
            .ToList();

        if (pending.Count == 0)
            return;

        try
        {
            var symbol = from + to + "=X";
            // The range starts seven days before the first date, so that date can still fall back
            // to an earlier close. This matches the seven-day limit checked in the loop below.
            var rangeStart = pending[0].AddDays(-7);
            var rangeEnd = pending[^1];

            var historyList = (await _historicalService.GetHistoryAsync(symbol, rangeStart, rangeEnd, cancellationToken))
                .Where(h => h.Close > 0m)
                .OrderBy(h => h.Date)
                .ToList();

            foreach (var date in pending)
            {
                // historyList is sorted ascending, so LastOrDefault gives the latest positive
                // close on or before the date.
                var match = historyList.LastOrDefault(h => h.Date.Date <= date);
                // A date whose last close is more than seven days back stays uncached.
                // GetHistoricalRateAsync will then fetch it on its own.
                if (match != null && (date - match.Date.Date).TotalDays <= 7)
                    _cache[$"{from}{to}_{date:yyyyMMdd}"] = match.Close;
            }
        }
        catch { }
    }

    private async Task<decimal> FetchRateAsync(
        string from,
        string to,
        DateTime date,
        CancellationToken cancellationToken)
    {
        // Símbolo Yahoo Finance: "EURUSD=X" = cuántos USD vale 1 EUR
        var symbol = from + to + "=X";

        try
        {
            var history = await _historicalService.GetHistoryAsync(symbol, date.AddDays(-7), date, cancellationToken);
            var match = history
                .Where(h => h.Date <= date.Date)
                .OrderByDescending(h => h.Date)
                .FirstOrDefault();

            if (match != null && match.Close > 0m)
                return match.Close;
        }
        catch { }

        // The no-data fallback is the same value as the identity rate. Because of that, a real
        // rate of exactly 1 is never cached either.
        return 1m;
    }

    /// <summary>
    /// Null or whitespace becomes "", which both public methods treat as "no conversion needed".
    /// </summary>
    private static string NormalizeCurrency(string? currency)
        => string.IsNullOrWhiteSpace(currency) ? "" : currency.Trim().ToUpperInvariant();
}
