using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;

namespace CYSAREN.Core.Analytics;

/// <summary>
/// One open position whose unrealised result is negative and which a tax-loss-harvesting (TLH) move
/// could turn into a deductible capital loss. Surfaced as a recommendation so a treasurer
/// can act on the suggestion: sell the position, recognise the loss, redirect contributions
/// elsewhere in the portfolio to re-balance allocation.
///
/// Advisory only. The 2-month wash-sale constraint applies once the loss is realised — re-buying
/// within 2 months makes the loss disallowed, so the suggestion shows whether the position was
/// bought recently enough that selling now would discard the work.
/// </summary>
public sealed class TaxLossHarvestingSuggestion
{
    public Asset Asset { get; set; } = null!;

    /// <summary>Quantity held (always positive — TLH doesn't apply to shorts).</summary>
    public decimal Quantity { get; set; }

    /// <summary>Current market value in the portfolio currency.</summary>
    public decimal MarketValue { get; set; }

    /// <summary>Unrealised result in the portfolio currency — always negative (a loss).</summary>
    public decimal UnrealizedLoss { get; set; }

    /// <summary>
    /// True when any buy of this asset has been made in the last 2 months. If true, the loss would be
    /// disallowed under the wash-sale rule — the suggestion still appears so the user can decide
    /// whether to hold the position (and forfeit loss harvesting).
    /// </summary>
    public bool RecentPurchaseWarning { get; set; }
}

/// <summary>
/// Walks open positions and flags those whose unrealised valuation is negative — candidates for
/// tax-loss harvesting. The result is sorted by loss size (worst first) so the user sees the biggest
/// savings opportunities at the top.
///
/// This is a "what could you do next" surface. It does NOT execute anything: the user decides, sells
/// in the broker, then records the SELL transaction so CYSAREN picks up the realisation properly.
/// </summary>
public static class TaxLossHarvestingAdvisor
{
    /// <summary>
    /// Returns the TLH candidate list. <paramref name="openPositions"/> are the currently held
    /// positions (typically <c>Portfolio.OpenPositions</c>); <paramref name="allTransactions"/> drives
    /// the 2-month-window wash-sale warning. <paramref name="asOfDate"/> anchors "recent" — pass
    /// <see cref="DateTime.Now"/> in production.
    /// </summary>
    public static List<TaxLossHarvestingSuggestion> Suggest(
        IEnumerable<PortfolioPosition> openPositions,
        IEnumerable<Transaction> allTransactions,
        DateTime asOfDate)
    {
        ArgumentNullException.ThrowIfNull(openPositions);
        ArgumentNullException.ThrowIfNull(allTransactions);

        // The window runs two months back from asOfDate and is inclusive at both ends. AddMonths
        // clamps to month end, so 30 April gives 28 or 29 February. Buys dated after asOfDate
        // never count.
        var windowStart = asOfDate.AddMonths(-2);
        // Keyed by asset Id, so buys with no Asset are ignored and repeated buys of one asset
        // collapse to a single entry.
        var recentBuyAssetIds = allTransactions
            .Where(t => t.Type == TransactionType.Buy && t.Asset is not null && t.Date >= windowStart && t.Date <= asOfDate)
            .Select(t => t.Asset!.Id)
            .ToHashSet();

        // Quantity > 0 drops shorts and flat positions, and Profit < 0 drops break-even ones.
        // Ascending order on negative values puts the largest loss first, e.g. -500 before -20.
        return openPositions
            .Where(p => p.Asset is not null && p.Quantity > 0m && p.Profit < 0m)
            .Select(p => new TaxLossHarvestingSuggestion
            {
                Asset = p.Asset!,
                Quantity = p.Quantity,
                MarketValue = p.MarketValue,
                UnrealizedLoss = p.Profit,
                RecentPurchaseWarning = recentBuyAssetIds.Contains(p.Asset!.Id),
            })
            .OrderBy(s => s.UnrealizedLoss)
            .ToList();
    }
}
