/*
 * Runs a long-only backtest of one ticker on daily closes. It fetches the price history, computes
 * the indicator series once, and walks the sessions from the first one where the chosen strategy's
 * indicator has a value. Two base-100 equity lines are compounded by the daily close return:
 * buy-and-hold on every session, and the strategy only while it holds a position. A "Compra"
 * signal opens a trade and a "Venta" signal closes it, while running peaks give the maximum
 * drawdown of each line. Summary figures come from the trade list and the final equity values.
 */
using CYSAREN.Services.MarketData;

namespace CYSAREN.Backtesting;

public sealed class SignalBacktestEngine
{
    /// <summary>
    /// Each call to RunAsync fetches its history through this one instance.
    /// </summary>
    private readonly HistoricalMarketDataService _historicalData = new();

    public async Task<BacktestResult> RunAsync(
        string ticker,
        DateTime startDate,
        DateTime endDate,
        BacktestStrategyType strategy = BacktestStrategyType.Combined,
        CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace ticker fails here, before any history is requested.
        if (string.IsNullOrWhiteSpace(ticker))
            throw new ArgumentException("Ticker vacío.", nameof(ticker));

        // The time and kind are dropped, so a UTC start at 15:30 becomes midnight of the same day
        // with Unspecified kind.
        var fromDate = DateTime.SpecifyKind(startDate.Date, DateTimeKind.Unspecified);
        var toDate = DateTime.SpecifyKind(endDate.Date, DateTimeKind.Unspecified);

        var prices = await _historicalData.GetHistoryAsync(ticker, fromDate, toDate, cancellationToken);
        // The 60-session minimum applies to the raw price count, whichever strategy is chosen.
        if (prices.Count < 60)
            throw new InvalidOperationException(
                $"Histórico insuficiente para backtest ({prices.Count} " +
                "sesiones) — hacen falta al menos 60 sesiones con cotización para calcular la SMA50.");

        // Calcular la serie completa una sola vez en lugar de recalcular los
        // indicadores en cada sesión.
        var series = TechnicalIndicatorCalculator.CalculateSeries(prices)
            .OrderBy(p => p.Date)
            .ToList();

        // Combined and Sma fall to the default and start where Sma50 exists. FindIndex gives -1
        // when no point has the indicator, which is rejected below.
        var firstActionableIndex = strategy switch
        {
            BacktestStrategyType.Rsi => series.FindIndex(p => p.Rsi14.HasValue),
            BacktestStrategyType.Macd => series.FindIndex(p => p.MacdSignal.HasValue),
            BacktestStrategyType.Paranoia => series.FindIndex(p => p.ParanoiaFilter.HasValue),
            _ => series.FindIndex(p => p.Sma50.HasValue),
        };
        if (firstActionableIndex < 0)
            throw new InvalidOperationException(
                "No hay histórico suficiente para calcular el indicador elegido en este periodo.");

        var trades = new List<BacktestTrade>();
        var equityCurve = new List<BacktestEquityPoint>();

        var inPosition = false;
        var entryPrice = 0m;
        var entryDate = default(DateTime);

        var strategyEquity = 100m;
        var buyHoldEquity = 100m;
        var strategyPeak = 100m;
        var buyHoldPeak = 100m;
        var strategyMaxDrawdown = 0m;
        var buyHoldMaxDrawdown = 0m;

        // Seeding with the first actionable close makes that session's return 0, so both lines
        // start at exactly 100.
        var previousClose = series[firstActionableIndex].Close;

        for (var i = firstActionableIndex; i < series.Count; i++)
        {
            var point = series[i];
            // Example: a previous close of 50 and a close of 55 give 0.1, and equity goes from 100
            // to 110. A previous close of 0 counts as a flat day, which avoids dividing by zero.
            var dailyReturn = previousClose == 0 ? 0 : (point.Close - previousClose) / previousClose;

            buyHoldEquity *= 1 + dailyReturn;
            // The strategy compounds only when it held a position before this close. The move on
            // the entry day is not counted, and the move on the exit day is counted before
            // selling.
            if (inPosition)
                strategyEquity *= 1 + dailyReturn;

            // Decide la acción del día con los indicadores de la sesión y entra o
            // sale siempre al precio de cierre de ese mismo día; solo se operan
            // cierres diarios, sin stop-loss ni take-profit intradiario.
            var signal = EvaluateSignal(point, strategy);

            // Only the exact strings "Compra" and "Venta" change state, and "Sin datos" or neutral
            // signals keep it. A second buy while already in a position is ignored, so there is
            // never more than one open trade.
            if (!inPosition && signal == "Compra")
            {
                inPosition = true;
                entryPrice = point.Close;
                entryDate = point.Date;
            }
            else if (inPosition && signal == "Venta")
            {
                // Example: an entry at 50 and an exit at 55 give a ReturnPct of 10.
                trades.Add(new BacktestTrade
                {
                    EntryDate = entryDate,
                    EntryPrice = entryPrice,
                    ExitDate = point.Date,
                    ExitPrice = point.Close,
                    ReturnPct = entryPrice == 0
                        ? 0
                        : ((point.Close - entryPrice) / entryPrice) * 100,
                    StillOpenAtEnd = false,
                });
                inPosition = false;
            }

            // Peaks are updated after the day's compounding. Example: a peak of 120 and equity of
            // 90 give a drawdown of 25.
            buyHoldPeak = Math.Max(buyHoldPeak, buyHoldEquity);
            strategyPeak = Math.Max(strategyPeak, strategyEquity);

            buyHoldMaxDrawdown = Math.Max(
                buyHoldMaxDrawdown,
                buyHoldPeak == 0 ? 0 : ((buyHoldPeak - buyHoldEquity) / buyHoldPeak) * 100);
            strategyMaxDrawdown = Math.Max(
                strategyMaxDrawdown,
                strategyPeak == 0 ? 0 : ((strategyPeak - strategyEquity) / strategyPeak) * 100);

            // One point is added per evaluated session, so the curve length equals TotalDays.
            equityCurve.Add(new BacktestEquityPoint
            {
                Date = point.Date,
                StrategyEquity = strategyEquity,
                BuyHoldEquity = buyHoldEquity,
            });

            previousClose = point.Close;
        }

        // Strategy equity already includes every move through the last session, so closing here
        // adds a trade without changing equity.
        if (inPosition)
        {
            var lastPoint = series[^1];
            trades.Add(new BacktestTrade
            {
                EntryDate = entryDate,
                EntryPrice = entryPrice,
                ExitDate = lastPoint.Date,
                ExitPrice = lastPoint.Close,
                ReturnPct = entryPrice == 0
                    ? 0
                    : ((lastPoint.Close - entryPrice) / entryPrice) * 100,
                StillOpenAtEnd = true,
            });
        }

        // Only strictly positive returns count as wins, and the open trade at the end is included.
        var winningTrades = trades.Count(t => t.ReturnPct > 0);

        // StartDate and EndDate are the evaluated sessions, not the requested range. The total
        // return is final equity minus 100, so 112.5 gives 12.5.
        return new BacktestResult
        {
            Ticker = ticker,
            Strategy = strategy,
            StartDate = series[firstActionableIndex].Date,
            EndDate = series[^1].Date,
            TotalDays = series.Count - firstActionableIndex,
            StrategyTotalReturnPct = strategyEquity - 100m,
            BuyHoldTotalReturnPct = buyHoldEquity - 100m,
            StrategyMaxDrawdownPct = strategyMaxDrawdown,
            BuyHoldMaxDrawdownPct = buyHoldMaxDrawdown,
            TradeCount = trades.Count,
            WinningTrades = winningTrades,
            WinRatePct = trades.Count == 0 ? 0 : (decimal)winningTrades / trades.Count * 100,
            AverageTradeReturnPct = trades.Count == 0 ? 0 : trades.Average(t => t.ReturnPct),
            Trades = trades,
            EquityCurve = equityCurve,
        };
    }

    /// <summary>
    /// Combined and any unlisted enum value use the three-way vote.
    /// </summary>
    private static string EvaluateSignal(TechnicalSeriesPoint point, BacktestStrategyType strategy) => strategy switch
    {
        BacktestStrategyType.Sma => EvaluateSma(point),
        BacktestStrategyType.Rsi => EvaluateRsi(point),
        BacktestStrategyType.Macd => EvaluateMacd(point),
        BacktestStrategyType.Paranoia => EvaluateParanoia(point),
        _ => EvaluateCombined(point),
    };

    /// <summary>
    /// Each available indicator casts one vote. A missing value casts no vote, and "Sin datos" is
    /// returned only when no vote was cast.
    /// </summary>
    private static string EvaluateCombined(TechnicalSeriesPoint point)
    {
        var buy = 0;
        var neutral = 0;
        var sell = 0;

        void Vote(string signal)
        {
            if (signal == "Compra") buy++;
            else if (signal == "Venta") sell++;
            else neutral++;
        }

        if (point.Sma20.HasValue) Vote(TechnicalIndicatorCalculator.ClassifySma(point.Close, point.Sma20.Value));
        if (point.Sma50.HasValue) Vote(TechnicalIndicatorCalculator.ClassifySma(point.Close, point.Sma50.Value));
        if (point.Rsi14.HasValue) Vote(TechnicalIndicatorCalculator.ClassifyRsi(point.Rsi14.Value));

        return buy + neutral + sell == 0
            ? "Sin datos"
            : TechnicalIndicatorCalculator.CombineSignal(buy, neutral, sell);
    }

    /// <summary>
    /// Same voting as the combined strategy, but only the two SMA comparisons vote.
    /// </summary>
    private static string EvaluateSma(TechnicalSeriesPoint point)
    {
        var buy = 0;
        var neutral = 0;
        var sell = 0;

        void Vote(string signal)
        {
            if (signal == "Compra") buy++;
            else if (signal == "Venta") sell++;
            else neutral++;
        }

        if (point.Sma20.HasValue) Vote(TechnicalIndicatorCalculator.ClassifySma(point.Close, point.Sma20.Value));
        if (point.Sma50.HasValue) Vote(TechnicalIndicatorCalculator.ClassifySma(point.Close, point.Sma50.Value));

        return buy + neutral + sell == 0 ? "Sin datos" : TechnicalIndicatorCalculator.CombineSignal(buy, neutral, sell);
    }

    private static string EvaluateRsi(TechnicalSeriesPoint point) =>
        point.Rsi14.HasValue ? TechnicalIndicatorCalculator.ClassifyRsi(point.Rsi14.Value) : "Sin datos";

    /// <summary>
    /// Both the MACD line and its signal must be present, otherwise no trade action is taken.
    /// </summary>
    private static string EvaluateMacd(TechnicalSeriesPoint point) =>
        point.MacdLine.HasValue && point.MacdSignal.HasValue
            ? TechnicalIndicatorCalculator.ClassifyMacd(point.MacdLine.Value, point.MacdSignal.Value)
            : "Sin datos";

    /// <summary>
    /// Both the Paranoia value and its filter must be present, otherwise "Sin datos" is returned.
    /// </summary>
    private static string EvaluateParanoia(TechnicalSeriesPoint point) =>
        point.Paranoia.HasValue && point.ParanoiaFilter.HasValue
            ? TechnicalIndicatorCalculator.ClassifyParanoia(point.Paranoia.Value, point.ParanoiaFilter.Value)
            : "Sin datos";
}
