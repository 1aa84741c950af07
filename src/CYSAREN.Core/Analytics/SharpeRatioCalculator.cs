using CYSAREN.Domain.Entities;

namespace CYSAREN.Core.Analytics;

/// <summary>
/// Computes the Sharpe ratio (annualised excess return / annualised volatility) from a portfolio's
/// valuation history. Wall Street's go-to risk/reward metric, and the single most-asked-for
/// number in any professional advisor brochure — so it lives in the core where the brochure analytics
/// page can reuse it. The ratio is computed across consecutive valuation snapshots.
///
/// Formula. Take the simple returns <c>r_i = (V_i - V_{i-1}) / V_{i-1}</c> for every consecutive snapshot
/// pair whose previous value is positive. Annualise the mean by multiplying by the observation frequency
/// (observations per year, derived from the history's time span) and the standard deviation by its
/// square root. The risk-free rate (in percent) is a constant the caller passes in.
/// </summary>
public static class SharpeRatioCalculator
{
    /// <summary>
    /// Computes the annualised Sharpe ratio for a portfolio. Returns null when fewer than
    /// <see cref="MinDataPoints"/> snapshots exist, when too few usable returns remain, when the history
    /// spans no time, or when the realised volatility is zero (divide-by-zero).
    /// </summary>
    public static SharpeRatioResult? Calculate(Portfolio portfolio, decimal annualRiskFreeRatePct)
    {
        ArgumentNullException.ThrowIfNull(portfolio);

        // Returns pair each snapshot with the one before it, so the history must be in date order.
        var snaps = portfolio.History.OrderBy(x => x.Date).ToList();
        if (snaps.Count < MinDataPoints) return null;

        var returns = new List<decimal>();
        for (int i = 1; i < snaps.Count; i++)
        {
            var prevNav = snaps[i - 1].MarketValue;
            var nav = snaps[i].MarketValue;
            // A zero or negative previous value has no meaningful return; the pair is skipped and
            // the return count shrinks.
            if (prevNav <= 0m) continue;
            returns.Add((nav - prevNav) / prevNav);
        }
        // With exactly six snapshots, a single skipped pair is enough to return null.
        if (returns.Count < MinDataPoints - 1) return null;

        // Annualisation factor based on the actual observation cadence. We compute it from the data so a
        // weekly-cadence history (e.g. a chart backfilled on Mondays only) gets a weekly factor
        // rather than overstating the ratio with a daily one.
        var spanDays = (snaps[^1].Date - snaps[0].Date).TotalDays;
        // This covers a history whose snapshots all share one date, which would otherwise divide
        // by zero below.
        if (spanDays <= 0) return null;
        // Observations per year come from the usable returns over the span. For 52 returns across
        // 364 days: 52 / (364 / 365.25) ≈ 52.18.
        var annualisationFactor = returns.Count / (spanDays / 365.25);

        var meanReturn = returns.Average();
        // Population variance: it divides by n, not n − 1.
        var variance = returns.Sum(r => (r - meanReturn) * (r - meanReturn)) / returns.Count;
        // decimal has no square root, so this goes through double and can lose precision.
        var stdev = (decimal)Math.Sqrt((double)variance);

        var annualisedReturnPct = meanReturn * (decimal)annualisationFactor * 100m;
        var annualisedVolPct = stdev * (decimal)Math.Sqrt(annualisationFactor) * 100m;
        // Identical returns give zero volatility, and the ratio would be undefined.
        if (annualisedVolPct == 0m) return null;

        // Both the return and the risk-free rate are in percent, so they subtract directly.
        var sharpe = (annualisedReturnPct - annualRiskFreeRatePct) / annualisedVolPct;

        return new SharpeRatioResult
        {
            Sharpe = sharpe,
            AnnualizedReturnPct = annualisedReturnPct,
            AnnualizedVolatilityPct = annualisedVolPct,
            RiskFreeRatePct = annualRiskFreeRatePct,
            DataPoints = snaps.Count,
            FirstDate = snaps[0].Date,
            LastDate = snaps[^1].Date,
        };
    }

    /// <summary>Minimum snapshot count required to compute the metric. Smaller histories return null.</summary>
    private const int MinDataPoints = 6;
}

/// <summary>What's returned by <see cref="SharpeRatioCalculator.Calculate"/>.</summary>
public sealed class SharpeRatioResult
{
    /// <summary>The annualised Sharpe ratio (excess return / volatility). Higher is better.</summary>
    public decimal Sharpe { get; set; }
    /// <summary>Annualised mean return, expressed as a percentage.</summary>
    public decimal AnnualizedReturnPct { get; set; }
    /// <summary>Annualised return volatility, expressed as a percentage.</summary>
    public decimal AnnualizedVolatilityPct { get; set; }
    /// <summary>The risk-free rate used (as supplied by the caller).</summary>
    public decimal RiskFreeRatePct { get; set; }
    /// <summary>How many snapshot points the calculation used.</summary>
    public int DataPoints { get; set; }
    /// <summary>Date of the first observation in the window.</summary>
    public DateTime FirstDate { get; set; }
    /// <summary>Date of the most recent observation in the window.</summary>
    public DateTime LastDate { get; set; }
}
