using CYSAREN.Core.Performance;
using CYSAREN.Domain.Entities;

namespace CYSAREN.Core.Interfaces;

/// <summary>
/// Interface for comparing portfolio performance against benchmarks
/// Currently uses Total Return as benchmark comparison
/// </summary>
public interface IBenchmarkEngine
{
   /// <summary>
   /// Compare current portfolio performance to the benchmark using Total Return
   /// </summary>
   BenchmarkResult Compare(
   Portfolio portfolio,
   PerformanceSummary performance,
   decimal benchmarkReturn,
   string benchmarkName);
}
