/*
 * Holds a portfolio's profit components and derives total profit and percentage return; invested
 * 1000 with 50 unrealized, 20 realized and 10 dividends gives 80 and 8.
 */
namespace CYSAREN.Core.Performance;

public sealed class PerformanceSummary
{
    public decimal InvestedCapital { get; set; }

    public decimal MarketValue { get; set; }

    public decimal UnrealizedProfit { get; set; }

    public decimal RealizedProfit { get; set; }

    public decimal Dividends { get; set; }

    public decimal TotalProfit => UnrealizedProfit + RealizedProfit + Dividends;

    public decimal ReturnPct =>
        InvestedCapital == 0 ? 0 : TotalProfit / InvestedCapital * 100;

    public decimal DailyProfit { get; set; }

    public decimal DailyProfitPct { get; set; }

    public DateTime CalculationTime { get; set; } = DateTime.Now;
}
