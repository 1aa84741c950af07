using CYSAREN.Core.Analytics;
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;

namespace CYSAREN.Core.Interfaces;

/// <summary>
/// Engine for performance-related calculations and filtering
/// </summary>
public interface IPerformanceEngine
{
   /// <summary>
   /// Calculate performance metrics with optional filtering
   /// </summary>
   PerformanceResult Calculate(Portfolio portfolio, PerformanceFilter filter);

   /// <summary>
   /// Available performance periods
   /// </summary>
   List<PerformancePeriod> GetAvailablePeriods();

   /// <summary>
   /// Available position statuses
   /// </summary>
   List<PositionStatusFilter> GetAvailableStatuses();

   /// <summary>
   /// Available years present in this portfolio's transactions (descending)
   /// </summary>
   List<int> GetAvailableYears(Portfolio portfolio);

   /// <summary>
   /// Distinct asset markets present in this portfolio (ordered)
   /// </summary>
   List<string> GetAvailableMarkets(Portfolio portfolio);

   /// <summary>
   /// Distinct asset types present in this portfolio
   /// </summary>
   List<AssetType> GetAvailableAssetTypes(Portfolio portfolio);

   /// <summary>
   /// Available brokers present in transactions
   /// </summary>
   List<string> GetAvailableBrokers(Portfolio portfolio);

   /// <summary>
   /// Available accounts present in transactions
   /// </summary>
   List<string> GetAvailableAccounts(Portfolio portfolio);

   /// <summary>
   /// Available portfolio currencies (distinct from transactions)
   /// </summary>
   List<string> GetAvailableCurrencies(Portfolio portfolio);

   /// <summary>
   /// Create default filter (all Positions, Total Return)
   /// </summary>
   PerformanceFilter CreateFilter();

   /// <summary>
   /// Clear all filters back to defaults
   /// </summary>
   void ClearFilter(PerformanceFilter filter);
}
