using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;

namespace CYSAREN.Core.Interfaces;

/// <summary>
/// Core engine for cost basis and profit calculations.
/// No dependency on other engines to avoid cyclic dependency.
/// </summary>
public interface ICostBasisEngine
{
   /// <summary>
   /// Get the current quantity of shares held for an asset
   /// </summary>
   decimal GetCurrentQuantity(Portfolio portfolio, Asset asset);

   /// <summary>
   /// Get the average cost of shares still held
   /// </summary>
   decimal GetAverageCost(Portfolio portfolio, Asset asset);

   /// <summary>
   /// Get activity-model realized profit (historical view, unchanged by corporate-action entitlement effects)
   /// </summary>
   decimal GetRealizedProfit(Portfolio portfolio, Asset asset);
}
