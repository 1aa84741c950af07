/*
 * Defines the filter and result shapes for performance queries and rebuilds portfolio history from
 * transactions. All three reconstruction paths first drop transactions without an asset. They then
 * sort the rest by date, with same-day buys ahead of sells and Id as a tiebreak, and replay them
 * into a per-asset (quantity, cost) map using average cost. Reconstruct emits one snapshot per
 * transaction day, valued at book cost. ReconstructWithRealPrices emits one per quote date, and
 * ReconstructDailyWithPriceFallback walks weekdays from the first transaction to an end date, plus
 * the end date itself. Those two replay through ApplyTransaction and keep a forward-only price
 * cursor per asset as dates increase.
 */
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;

namespace CYSAREN.Core.Analytics;

/// <summary>
/// Mutable set of criteria for a performance query; the list properties are created empty and Clear
/// empties them in place, so callers holding a list reference see the change.
/// </summary>
public sealed class PerformanceFilter
{
    public PositionStatusFilter Status { get; set; }
    public PerformancePeriod Period { get; set; }
    public int? Year { get; set; }
    public int? Month { get; set; }
    public int? StartYear { get; set; }
    public int? EndYear { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public List<string> Markets { get; set; } = [];
    public List<AssetType> AssetTypes { get; set; } = [];
    public List<string> Sectors { get; set; } = [];
    public List<Guid> AssetIds { get; set; } = [];
    public List<string> Brokers { get; set; } = [];
    public List<string> Accounts { get; set; } = [];
    public List<string> Currencies { get; set; } = [];
    public string SearchText { get; set; } = string.Empty;

    /// <summary>
    /// Each list flag is true only when its list has at least one entry; the search flag ignores
    /// text that is empty or only whitespace.
    /// </summary>
    public bool HasMarketFilter => Markets.Count > 0;
    public bool HasAssetTypeFilter => AssetTypes.Count > 0;
    public bool HasSectorFilter => Sectors.Count > 0;
    public bool HasAssetFilter => AssetIds.Count > 0;
    public bool HasBrokerFilter => Brokers.Count > 0;
    public bool HasAccountFilter => Accounts.Count > 0;
    public bool HasCurrencyFilter => Currencies.Count > 0;
    public bool HasSearchFilter => !string.IsNullOrWhiteSpace(SearchText);

    public static PerformanceFilter All() => new();

    /// <summary>
    /// Resets the enums to their All members and nulls every date bound, keeping the same list
    /// instances rather than replacing them.
    /// </summary>
    public void Clear()
    {
        Status = PositionStatusFilter.All;
        Period = PerformancePeriod.All;
        Year = null;
        Month = null;
        StartYear = null;
        EndYear = null;
        StartDate = null;
        EndDate = null;
        Markets.Clear();
        AssetTypes.Clear();
        Sectors.Clear();
        AssetIds.Clear();
        Brokers.Clear();
        Accounts.Clear();
        Currencies.Clear();
        SearchText = string.Empty;
    }
}

/// <summary>
/// Aggregated counts, capital and cost figures for one filter; only Costs, Profit and ReturnPct are
/// computed, everything else is set by the caller.
/// </summary>
public sealed class PerformanceResult
{
    public PerformanceFilter Filter { get; set; } = null!;
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public DateTime? FirstTransactionDate { get; set; }
    public DateTime? LastTransactionDate { get; set; }

    public int TransactionCount { get; set; }
    public int BuyCount { get; set; }
    public int SellCount { get; set; }
    public int DividendCount { get; set; }
    public int AssetCount { get; set; }
    public int OpenPositionCount { get; set; }
    public int ClosedPositionCount { get; set; }
    public int PartialPositionCount { get; set; }

    public decimal InvestedCapital { get; set; }
    public decimal OpenCapital { get; set; }
    public decimal MarketValue { get; set; }
    public decimal RealizedProfit { get; set; }
    public decimal UnrealizedProfit { get; set; }
    public decimal GrossDividends { get; set; }
    public decimal DividendTaxes { get; set; }
    public decimal NetDividends { get; set; }

    public decimal Commissions { get; set; }
    public decimal MarketFees { get; set; }
    public decimal CurrencyExchangeFees { get; set; }
    public decimal OtherFees { get; set; }
    public decimal TobinTaxes { get; set; }
    public decimal Taxes { get; set; }
    public decimal TotalCosts { get; set; }
    /// <summary>
    /// Read-only alias, so it always equals TotalCosts and cannot be set separately.
    /// </summary>
    public decimal Costs => TotalCosts;

    /// <summary>
    /// Uses net dividends, so dividend taxes lower profit while fees are not subtracted here; for
    /// example realized 100, unrealized 30 and net dividends 20 give 150.
    /// </summary>
    public decimal Profit => RealizedProfit + UnrealizedProfit + NetDividends;
    /// <summary>
    /// Percentage of InvestedCapital, returning 0 instead of dividing by zero; a profit of 150 on
    /// 1000 invested gives 15.
    /// </summary>
    public decimal ReturnPct => InvestedCapital == 0 ? 0 : Profit / InvestedCapital * 100m;

    public List<PerformanceBreakdown> Breakdown { get; set; } = [];
}

public static class PortfolioHistoryReconstructor
{
    /// <summary>
    /// Reconstructs valuation and realized/dividend history from portfolio transactions.
    /// Transactions only prove capital movements; this intentionally does not fetch quotes.
    /// For current market value, use the current portfolio valuation and add this realized history.
    /// </summary>
    public static List<PortfolioSnapshot> Reconstruct(Portfolio portfolio)
    {
        ArgumentNullException.ThrowIfNull(portfolio);

        return Reconstruct(portfolio.Transactions);
    }

    /// <summary>
    /// Book-value history without quotes: one snapshot per calendar day that has at least one
    /// transaction, carrying cumulative realized profit and net dividends.
    /// </summary>
    public static List<PortfolioSnapshot> Reconstruct(IEnumerable<Transaction> portfolioTransactions)
    {
        ArgumentNullException.ThrowIfNull(portfolioTransactions);

        // Buys are placed before sells on the same timestamp so a same-day round trip finds the
        // bought quantity when the sell is matched; Id makes equal entries order
        // deterministically.
        var ordered = portfolioTransactions
            .Where(t => t.Asset is not null)
            .OrderBy(t => t.Date)
            .ThenBy(t => t.Type == TransactionType.Sell ? 1 : 0) // Same-day buys before sells
            .ThenBy(t => t.Id)
            .ToList();

        // An empty or asset-less input yields an empty list rather than a zero snapshot.
        if (ordered.Count == 0) return [];

        // Per-asset running quantity and remaining cost in portfolio currency; cost is the
        // average-cost basis of the open quantity.
        var assetState = new Dictionary<Guid, (decimal qty, decimal cost)>();
        decimal cumulativeRealized = 0m;
        decimal cumulativeDividends = 0m;
        var result = new List<PortfolioSnapshot>();

        // Grouping by the date part gives one snapshot per day regardless of time, and the
        // within-group order from the sort above is preserved.
        foreach (var dateGroup in ordered.GroupBy(t => t.Date.Date).OrderBy(g => g.Key))
        {
            foreach (var t in dateGroup)
            {
                var assetId = t.Asset.Id;
                // A first-seen asset gets the default tuple (0, 0), so a buy starts from nothing.
                assetState.TryGetValue(assetId, out var state);

                switch (t.Type)
                {
                    case TransactionType.Buy:
                        state.qty += t.Quantity;
                        state.cost += t.TotalAmountPortfolioCurrency;
                        break;

                    case TransactionType.Sell:
                        var qtyToMatch = t.Quantity;

                        if (state.qty > 0m)
                        {
                            // Average-cost matching: with 10 held at a cost of 1000 and a sale of
                            // 4, lotCost is 1000 / 10 * 4 = 400; if the sale value for those 4 is
                            // 500, realized profit rises by 100 and 6 remain at a cost of 600.
                            var lotQtyToSell = Math.Min(t.Quantity, state.qty);
                            var lotCost = state.qty > 0m ? state.cost / state.qty * lotQtyToSell : 0m;
                            var lotSaleValue = CYSAREN.Core.CostBasis.CostCalculator.GetPortfolioSaleValue(t, lotQtyToSell);
                            cumulativeRealized += lotSaleValue - lotCost;

                            state.cost -= lotCost;
                            state.qty -= lotQtyToSell;

                            // Snaps any tiny leftover from decimal division to zero so a fully
                            // closed position carries no residual cost.
                            if (state.qty <= 0m)
                            {
                                state.qty = 0m;
                                state.cost = 0m;
                            }

                            // Whatever was not covered by held quantity remains for the branch
                            // below.
                            qtyToMatch -= lotQtyToSell;
                        }

                        // If the user imports/sells more quantity than previously registered, the excess cannot be
                        // matched against a known cost basis. Keep it out of realized P/L rather than inventing a cost.
                        if (qtyToMatch > 0m)
                        {
                            // The unmatched part drives quantity below zero and lowers cost by
                            // that part's sale value, so it does not touch cumulativeRealized.
                            var saleValue = CYSAREN.Core.CostBasis.CostCalculator.GetPortfolioSaleValue(t, qtyToMatch);
                            state.qty -= qtyToMatch;
                            state.cost -= saleValue;
                        }
                        break;

                    case TransactionType.Dividend:
                        // Dividends accumulate across all assets and never change quantity or
                        // cost.
                        cumulativeDividends += t.DividendNet;
                        break;
                }

                // The tuple is a value copy, so the updated state must be written back or the
                // change is lost.
                assetState[assetId] = state;
            }

            // Sums cost across all assets, including closed ones whose cost was reset to zero.
            var totalCost = assetState.Values.Sum(s => s.cost);

            // Without quotes, market value is set equal to book cost, so unrealized gain is always
            // zero here; ReturnPct is 0 when cost is 0.01 or less, otherwise for example (100 +
            // 20) / 1000 * 100 = 12.
            result.Add(new PortfolioSnapshot
            {
                Date = dateGroup.Key,
                TotalCost = totalCost,
                MarketValue = totalCost,
                Profit = cumulativeRealized,
                RealizedProfit = cumulativeRealized,
                TotalProfit = cumulativeRealized + cumulativeDividends,
                Dividends = cumulativeDividends,
                ReturnPct = totalCost > 0.01m
                    ? (cumulativeRealized + cumulativeDividends) / totalCost * 100m
                    : 0m
            });
        }

        return result;
    }

    /// <summary>
    /// Reconstructs a history on every date that has a quote for one of the traded assets.
    ///
    /// MarketValue uses the latest close on or before each date, converted with fxToBase like the
    /// daily reconstruction; open quantities without a usable quote are valued at their book cost.
    /// </summary>
    public static List<PortfolioSnapshot> ReconstructWithRealPrices(
        IEnumerable<Transaction> portfolioTransactions,
        IReadOnlyDictionary<Guid, IReadOnlyList<AssetPricePoint>> priceHistoryByAsset,
        Func<Asset, DateTime, decimal>? fxToBase = null)
    {
        ArgumentNullException.ThrowIfNull(portfolioTransactions);
        ArgumentNullException.ThrowIfNull(priceHistoryByAsset);

        var ordered = portfolioTransactions
            .Where(t => t.Asset is not null)
            .OrderBy(t => t.Date)
            .ThenBy(t => t.Type == TransactionType.Sell ? 1 : 0) // Same-day buys before sells
            .ThenBy(t => t.Id)
            .ToList();

        if (ordered.Count == 0)
            return [];

        // The snapshot grid is the union of all quote dates for traded assets, so days without any
        // quote get no snapshot even if transactions occurred on them.
        var assetIds = ordered.Select(t => t.Asset.Id).Distinct().ToList();
        var assetsById = ordered.Select(t => t.Asset).DistinctBy(a => a.Id).ToDictionary(a => a.Id);
        var allSnapshotDates = priceHistoryByAsset
            .Where(kv => assetIds.Contains(kv.Key))
            .SelectMany(kv => kv.Value)
            .Select(p => p.Date.Date)
            .Distinct()
            .OrderBy(d => d)
            .ToList();

        // No quotes for any traded asset means no snapshot at all, not a fallback to book value.
        if (allSnapshotDates.Count == 0)
            return [];

        var assetState = new Dictionary<Guid, (decimal qty, decimal cost)>();
        // Cursor per asset into its price list; it only moves forward because snapshot dates
        // increase, so each list is scanned at most once per call.
        var historyCursorByAsset = priceHistoryByAsset
            .Where(kv => assetIds.Contains(kv.Key))
            .Where(kv => kv.Value.Count > 0)
            .ToDictionary(kv => kv.Key, _ => 0);

        decimal realizedProfit = 0m;
        decimal dividends = 0m;
        int txIndex = 0;

        var result = new List<PortfolioSnapshot>();

        foreach (var date in allSnapshotDates)
        {
            // Applies every transaction dated on or before this snapshot date, including those on
            // earlier days that had no quotes.
            while (txIndex < ordered.Count && ordered[txIndex].Date.Date <= date)
            {
                ApplyTransaction(ordered[txIndex], assetState, ref realizedProfit, ref dividends);
                txIndex++;
            }

            var totalCost = assetState.Values.Sum(s => s.cost);
            var marketValue = 0m;

            foreach (var kv in assetState)
            {
                // Only exactly zero quantity is skipped; a negative quantity left by an oversold
                // position is still valued.
                if (kv.Value.qty == 0m)
                    continue;

                // Assets with no price list at all count at book cost.
                if (!priceHistoryByAsset.TryGetValue(kv.Key, out var prices) || prices.Count == 0)
                {
                    marketValue += kv.Value.cost;
                    continue;
                }

                var priceIndex = historyCursorByAsset[kv.Key];
                // Moves to the latest quote whose date is not after the snapshot date; this relies
                // on each list being in ascending date order.
                while (priceIndex + 1 < prices.Count && prices[priceIndex + 1].Date.Date <= date)
                    priceIndex++;

                historyCursorByAsset[kv.Key] = priceIndex;

                // False when the asset's first quote is later than this date, in which case book
                // cost is used for it.
                var hasPrice = prices.Count > 0 && prices[priceIndex].Date.Date <= date;
                var fxRate = fxToBase is not null ? fxToBase(assetsById[kv.Key], date) : 1m;
                // A missing or non-positive rate from the callback is treated as 1, leaving the
                // value in the quote currency.
                if (fxRate <= 0m) fxRate = 1m;

                marketValue += hasPrice ? kv.Value.qty * prices[priceIndex].Close * fxRate : kv.Value.cost;
            }

            // Unrealized gain plus realized profit; with market value 1100, cost 1000 and realized
            // 50, profit is 150 and, with 20 dividends, total profit is 170.
            var profit = marketValue - totalCost + realizedProfit;
            var totalProfit = profit + dividends;

            result.Add(new PortfolioSnapshot
            {
                Date = date,
                TotalCost = totalCost,
                MarketValue = marketValue,
                Profit = profit,
                RealizedProfit = realizedProfit,
                TotalProfit = totalProfit,
                Dividends = dividends,
                ReturnPct = totalCost > 0.01m
                    ? totalProfit / totalCost * 100m
                    : 0m
            });
        }

        return result;
    }

    /// <summary>
    /// Reconstructs a daily performance history starting at the first transaction day.
    ///
    /// Unlike ReconstructWithRealPrices, this method does not depend on quote dates.
    /// Instead, it uses AssetPricePoint history on a daily grid from the first
    /// portfolio transaction until endDate. For quantities with missing market quotes, it falls
    /// back to the asset's current price when available and records those dates as estimated.
    /// </summary>
    public static List<PortfolioSnapshot> ReconstructDailyWithPriceFallback(
        IEnumerable<Transaction> portfolioTransactions,
        IReadOnlyDictionary<Guid, IReadOnlyList<AssetPricePoint>> priceHistoryByAsset,
        DateTime endDate,
        Func<Asset, DateTime, decimal> fxToBase,
        out HashSet<DateTime> estimatedDates)
    {
        ArgumentNullException.ThrowIfNull(portfolioTransactions);
        ArgumentNullException.ThrowIfNull(priceHistoryByAsset);
        // Assigned first so the out parameter is valid even when the method returns early.
        estimatedDates = [];

        var ordered = portfolioTransactions
            .Where(t => t.Asset is not null)
            .OrderBy(t => t.Date)
            .ThenBy(t => t.Type == TransactionType.Sell ? 1 : 0) // Same-day buys before sells
            .ThenBy(t => t.Id)
            .ToList();

        var result = new List<PortfolioSnapshot>();
        if (ordered.Count == 0)
            return result;

        // If several transactions carry different instances for one Id, the last one in sorted
        // order is used for pricing.
        var assetsById = new Dictionary<Guid, Asset>();
        foreach (var transaction in ordered)
            assetsById[transaction.Asset.Id] = transaction.Asset;

        var historyByAsset = new Dictionary<Guid, List<AssetPricePoint>>();
        foreach (var assetId in assetsById.Keys)
        {
            if (!priceHistoryByAsset.TryGetValue(assetId, out var prices) || prices is null)
                continue;

            // Quotes with a zero or negative close are dropped, and the remaining ones are sorted
            // so the forward cursor can work; assets left with nothing fall through to LastPrice.
            var usable = prices.Where(p => p is not null && p.Close > 0m).OrderBy(p => p.Date).ToList();
            if (usable.Count > 0)
                historyByAsset[assetId] = usable;
        }

        var historyCursorByAsset = historyByAsset.Keys.ToDictionary(id => id, _ => 0);
        var assetState = new Dictionary<Guid, (decimal qty, decimal cost)>();
        decimal realizedProfit = 0m;
        decimal dividends = 0m;
        int txIndex = 0;

        // The grid starts at the first transaction day and, if endDate is earlier, still yields
        // that single day.
        var firstDate = ordered[0].Date.Date;
        var finalDate = endDate.Date;
        if (finalDate < firstDate)
            finalDate = firstDate;

        for (var date = firstDate; date <= finalDate; date = date.AddDays(1))
        {
            // Markets are closed and quote sources are typically unavailable on weekends.
            // Avoid exposing those dates as estimated; the preceding Friday remains the valid close.
            if ((date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday) && date != finalDate)
                continue;

            // A transaction dated on a skipped weekend day is applied on the next processed day,
            // because the check is on or before the current date.
            while (txIndex < ordered.Count && ordered[txIndex].Date.Date <= date)
            {
                ApplyTransaction(ordered[txIndex], assetState, ref realizedProfit, ref dividends);
                txIndex++;
            }

            var totalCost = assetState.Values.Sum(s => s.cost);
            var marketValue = 0m;
            bool hasEstimatedPrice = false;

            foreach (var item in assetState)
            {
                if (item.Value.qty == 0m)
                    continue;

                var asset = assetsById[item.Key];
                decimal unitPrice;

                if (historyByAsset.TryGetValue(item.Key, out var prices))
                {
                    var cursor = historyCursorByAsset[item.Key];
                    while (cursor + 1 < prices.Count && prices[cursor + 1].Date.Date <= date)
                        cursor++;

                    historyCursorByAsset[item.Key] = cursor;

                    // True once any quote exists on or before this date; otherwise cursor is still
                    // 0 and points at a later quote.
                    if (prices[cursor].Date.Date <= date)
                    {
                        unitPrice = prices[cursor].Close;
                    }
                    else
                    {
                        // Asset has history, but its first quote is after this date.
                        // Use the earliest available quote as a conservative estimate.
                        unitPrice = prices[0].Close;
                        // Marks this day as estimated because the price used is from the future.
                        hasEstimatedPrice = true;
                    }
                }
                else if (asset.LastPrice > 0m)
                {
                    unitPrice = asset.LastPrice;
                    hasEstimatedPrice = true;
                }
                else
                {
                    // No quote available. Keep book value only as a last-resort diagnostic fallback.
                    marketValue += item.Value.cost;
                    hasEstimatedPrice = true;
                    continue;
                }

                // Non-positive rates fall back to 1 as in the quote-date method.
                var fxRate = fxToBase is not null ? fxToBase(asset, date) : 1m;
                if (fxRate <= 0m) fxRate = 1m;
                marketValue += item.Value.qty * unitPrice * fxRate;
            }

            // One estimated asset is enough to mark the whole day.
            if (hasEstimatedPrice)
                estimatedDates.Add(date);

            // Same profit and return formulas as ReconstructWithRealPrices, so the two outputs are
            // comparable.
            var profit = marketValue - totalCost + realizedProfit;
            var totalProfit = profit + dividends;

            result.Add(new PortfolioSnapshot
            {
                Date = date,
                TotalCost = totalCost,
                MarketValue = marketValue,
                Profit = profit,
                RealizedProfit = realizedProfit,
                TotalProfit = totalProfit,
                Dividends = dividends,
                ReturnPct = totalCost > 0.01m
                    ? totalProfit / totalCost * 100m
                    : 0m
            });
        }

        return result;
    }

    /// <summary>
    /// Applies one transaction to the shared state with the same average-cost rules as the loop in
    /// Reconstruct; types other than Buy, Sell and Dividend leave the figures unchanged but still
    /// store an entry for the asset.
    /// </summary>
    private static void ApplyTransaction(
        Transaction transaction,
        Dictionary<Guid, (decimal qty, decimal cost)> assetState,
        ref decimal realizedProfit,
        ref decimal dividends)
    {
        var assetId = transaction.Asset.Id;
        assetState.TryGetValue(assetId, out var state);

        switch (transaction.Type)
        {
            case TransactionType.Buy:
                state.qty += transaction.Quantity;
                state.cost += transaction.TotalAmountPortfolioCurrency;
                break;

            case TransactionType.Sell:
                var qtyToMatch = transaction.Quantity;

                if (state.qty > 0m)
                {
                    var lotQtyToSell = Math.Min(transaction.Quantity, state.qty);
                    var lotCost = state.qty > 0m ? state.cost / state.qty * lotQtyToSell : 0m;
                    var lotSaleValue = CYSAREN.Core.CostBasis.CostCalculator.GetPortfolioSaleValue(transaction, lotQtyToSell);
                    realizedProfit += lotSaleValue - lotCost;

                    state.cost -= lotCost;
                    state.qty -= lotQtyToSell;

                    if (state.qty <= 0m)
                    {
                        state.qty = 0m;
                        state.cost = 0m;
                    }

                    qtyToMatch -= lotQtyToSell;
                }

                if (qtyToMatch > 0m)
                {
                    var saleValue = CYSAREN.Core.CostBasis.CostCalculator.GetPortfolioSaleValue(transaction, qtyToMatch);
                    state.qty -= qtyToMatch;
                    state.cost -= saleValue;
                }
                break;

            case TransactionType.Dividend:
                dividends += transaction.DividendNet;
                break;
        }

        assetState[assetId] = state;
    }

}
