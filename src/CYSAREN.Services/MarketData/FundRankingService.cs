/*
 * Builds a ranking of funds by return over a chosen period. BuildRankingAsync starts one
 * BuildOneAsync per fund at once and shares a single semaphore among them, so at most four history
 * fetches run together. Each fund's five years of history, up to today, yields YTD, 6M and 1Y
 * returns plus a full-period return. A fund with too little data or any failure becomes null and
 * is dropped. Rank then orders the surviving rows by one period.
 */
using CYSAREN.Domain.Entities;

namespace CYSAREN.Services.MarketData;

/// <summary>
/// Ranking de fondos (Morningstar-style): clasifica una universe por rentabilidad YTD, 6M, 1Y o todo el periodo.
/// Recorre el universo con paralelismo acotado para no machacar Yahoo.
/// </summary>
public sealed class FundRankingService
{
    private const int MaxConcurrency = 4;
    private const int HistoryYears = 5;

    /// <summary>
    /// One history service instance is shared by all concurrent BuildOneAsync calls.
    /// </summary>
    private readonly HistoricalMarketDataService _historicalData = new();

    public async Task<List<FundRankingRow>> BuildRankingAsync(
        IReadOnlyList<Asset> funds,
        CancellationToken cancellationToken = default)
    {
        // Disposal happens only after WhenAll completes, so every Release has already run.
        using var semaphore = new SemaphoreSlim(MaxConcurrency);
        var tasks = funds.Select(f => BuildOneAsync(f, semaphore, cancellationToken)).ToList();
        var rows = await Task.WhenAll(tasks);
        return rows.Where(r => r is not null).Select(r => r!).ToList();
    }

    private async Task<FundRankingRow?> BuildOneAsync(
        Asset fund,
        SemaphoreSlim semaphore,
        CancellationToken cancellationToken)
    {
        // A cancellation here throws before the try, so Release is correctly skipped and the
        // exception reaches WhenAll.
        await semaphore.WaitAsync(cancellationToken);
        try
        {
            var from = DateTime.SpecifyKind(DateTime.Today.AddYears(-HistoryYears), DateTimeKind.Unspecified);
            var to = DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Unspecified);
            var history = await _historicalData.GetHistoryAsync(fund.Ticker, from, to, cancellationToken);
            // Fewer than two points cannot give a start-to-end return.
            if (history.Count < 2)
            {
                return null;
            }

            var perf = TechnicalIndicatorCalculator.CalculatePerformance(history);

            // Rentabilidad de "todo el periodo disponible" (toda la serie cargada).
            var ordered = history.OrderBy(h => h.Date).ToList();
            // A first close of 100 and a last close of 125 give (125−100)/100×100 = 25. A zero
            // first close yields null and avoids division by zero.
            decimal? returnFull = ordered[0].Close == 0
                ? null
                : (ordered[^1].Close - ordered[0].Close) / ordered[0].Close * 100m;

            return new FundRankingRow
            {
                Ticker = fund.Ticker,
                Name = string.IsNullOrWhiteSpace(fund.Name) ? fund.Ticker : fund.Name,
                Sector = string.IsNullOrWhiteSpace(fund.Sector) ? "—" : fund.Sector,
                ManagingEntity = string.IsNullOrWhiteSpace(fund.ManagingEntity) ? "—" : fund.ManagingEntity,
                ReturnYtd = perf.ReturnYtd,
                Return6M = perf.Return6M,
                Return1Y = perf.Return1Y,
                ReturnFull = returnFull
            };
        }
        catch
        {
            // Any failure, including cancellation during the fetch, drops this fund instead of
            // failing the whole ranking.
            return null;
        }
        finally
        {
            // Frees the slot on every exit path, including early returns.
            semaphore.Release();
        }
    }

    /// <summary>Ordena por el periodo elegido (descendente), descartando las filas sin dato para ese periodo.</summary>
    public static List<FundRankingRow> Rank(IReadOnlyList<FundRankingRow> rows, FundRankingPeriod period)
    {
        // Unknown enum values fall back to YTD.
        Func<FundRankingRow, decimal?> selector = period switch
        {
            FundRankingPeriod.Ytd => r => r.ReturnYtd,
            FundRankingPeriod.Semester => r => r.Return6M,
            FundRankingPeriod.OneYear => r => r.Return1Y,
            FundRankingPeriod.FullHistory => r => r.ReturnFull,
            _ => r => r.ReturnYtd
        };
        // OrderByDescending is stable, so tied returns keep their input order.
        return rows
            .Where(r => selector(r) is not null)
            .OrderByDescending(r => selector(r)!.Value)
            .ToList();
    }
}
