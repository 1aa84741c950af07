/*
 * Holds a performance view's filter, result, title and timestamp, plus a per-group breakdown of
 * capital, value, profit and return; the setters change the filter in place and refresh UpdatedAt.
 */
using CYSAREN.Domain.Enums;

namespace CYSAREN.Core.Analytics;

public sealed class PerformanceAnalysis
{
    public PerformanceFilter Filter { get; set; } = PerformanceFilter.All();

    public PerformanceResult Result { get; set; } = new();

    public string Title { get; set; } = "Rentabilidad";

    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    public void Clear()
    {
        // Clears the existing filter object in place instead of replacing it.
        Filter.Clear();
        Result = new PerformanceResult();
        Title = "Rentabilidad";
        UpdatedAt = DateTime.Now;
    }

    public void SetPeriod(PerformancePeriod period)
    {
        Filter.Period = period;
        UpdatedAt = DateTime.Now;
    }

    public void SetStatus(PositionStatusFilter status)
    {
        Filter.Status = status;
        UpdatedAt = DateTime.Now;
    }
}

public sealed class PerformanceBreakdown
{
    public string Key { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public decimal InvestedCapital { get; set; }

    public decimal MarketValue { get; set; }

    public decimal RealizedProfit { get; set; }

    public decimal UnrealizedProfit { get; set; }

    public decimal Costs { get; set; }

    public decimal Dividends { get; set; }

    /// <summary>
    /// Costs is not subtracted here; profit is realized plus unrealized plus dividends.
    /// </summary>
    public decimal Profit => RealizedProfit + UnrealizedProfit + Dividends;

    /// <summary>
    /// Zero capital gives 0 instead of dividing by zero; 50 profit on 1000 invested gives 5.
    /// </summary>
    public decimal ReturnPct => InvestedCapital == 0 ? 0 : (Profit / InvestedCapital) * 100m;

    public int PositionCount { get; set; }

    public int TransactionCount { get; set; }
}
