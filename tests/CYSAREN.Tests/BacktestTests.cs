/*
 * Runs every backtest strategy on SPY for 2024–2025 and recomputes each result from the same
 * history: start and end prices, buy-and-hold return, day count, and the return compounded from
 * the trades. A window that is too short must fail.
 */
using CYSAREN.Backtesting;
using CYSAREN.Services.MarketData;
using Xunit;

namespace CYSAREN.Tests;

/// <summary>Backtests sobre el histórico del stand-in de Yahoo.</summary>
[Collection("Services")]
public sealed class BacktestTests
{
    [Fact]
    public async Task EachStrategy_RunsOnHistory_ShortHistoryFails()
    {
        var from = new DateTime(2024, 1, 1);
        var to = new DateTime(2025, 12, 31);
        var history = await new HistoricalMarketDataService().GetHistoryAsync("SPY", from, to);
        var engine = new SignalBacktestEngine();

        foreach (var strategy in Enum.GetValues<BacktestStrategyType>())
        {
            var result = await engine.RunAsync("SPY", from, to, strategy);
            // Single throws unless the reported start date is exactly one day in the history.
            var start = history.Single(h => h.Date == result.StartDate).Close;
            Assert.Equal(history[^1].Date, result.EndDate);
            // For example, a start of 100 and a last close of 110 gives 10%; the comparison uses 6
            // decimal places.
            Assert.Equal((history[^1].Close - start) / start * 100m, result.BuyHoldTotalReturnPct, 6);
            Assert.Equal(history.Count(h => h.Date >= result.StartDate), result.TotalDays);

            // La estrategia solo gana lo que suben sus operaciones cerradas y abiertas.
            var compounded = result.Trades.Aggregate(100m, (equity, t) => equity * t.ExitPrice / t.EntryPrice) - 100m;
            Assert.Equal(compounded, result.StrategyTotalReturnPct, 6);
            // Only the last trade may still be open at the end.
            Assert.True(result.TradeCount > 0 && result.Trades.Take(result.TradeCount - 1).All(t => !t.StillOpenAtEnd), strategy.ToString());
        }

        // 45 days of history is too little for the strategies, so the run throws.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => engine.RunAsync("SPY", from, from.AddDays(45)));
        Assert.Contains("Histórico insuficiente", error.Message);
    }
}
