/*
 * Pairs the portfolio's ReturnPct with a supplied benchmark return and name. Alpha is a plain
 * difference, so benchmarkReturn has to be in the same percent units: 8 against 5 gives alpha 3.
 */
using CYSAREN.Core.Interfaces;
using CYSAREN.Domain.Entities;

namespace CYSAREN.Core.Performance;

public sealed class BenchmarkEngine : IBenchmarkEngine
{
    public BenchmarkResult Compare(
        Portfolio portfolio,
        PerformanceSummary performance,
        decimal benchmarkReturn,
        string benchmarkName)
    {
        return new BenchmarkResult
        {
            BenchmarkName = benchmarkName,
            PortfolioReturn = performance.ReturnPct,
            BenchmarkReturn = benchmarkReturn
        };
    }
}

public sealed class BenchmarkResult
{
    public string BenchmarkName { get; set; } = "";

    public decimal PortfolioReturn { get; set; }

    public decimal BenchmarkReturn { get; set; }

    public decimal Alpha => PortfolioReturn - BenchmarkReturn;

    /// <summary>
    /// Equal returns give alpha 0 and count as not outperforming.
    /// </summary>
    public bool Outperformed => Alpha > 0;
}
