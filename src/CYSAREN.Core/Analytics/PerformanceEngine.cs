/*
 * Computes performance figures for the part of a portfolio selected by a PerformanceFilter:
 * transaction counts, fee, tax and dividend totals, invested capital, market value, realized and
 * unrealized profit, and one breakdown row per asset. Calculate sorts every transaction once and
 * takes flow totals from those matching both the period and the attribute criteria. For positions
 * it rebuilds a one-asset Portfolio per asset, holding that asset's history up to the period end,
 * and asks a cost basis engine from CostBasisEngineFactory for quantity, average cost and realized
 * profit. Period bounds come from two parallel switches (MatchesDate and GetDateRange) that both
 * read DateTime.Today, so results depend on the day they run. The other public methods list
 * distinct filter choices from a portfolio and create or clear filters.
 */
using CYSAREN.Core.CostBasis;
using CYSAREN.Core.Interfaces;
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;

namespace CYSAREN.Core.Analytics;

/// <summary>
/// Holds no state; every member is static.
/// </summary>
public sealed class PerformanceEngine
{
    /// <summary>
    /// Applies every filter criterion, including the period, and orders by date, then Id, so
    /// same-day entries keep a stable order.
    /// </summary>
    public static List<Transaction> GetFilteredTransactions(
        Portfolio portfolio,
        PerformanceFilter filter)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        ArgumentNullException.ThrowIfNull(filter);

        return portfolio.Transactions
            .Where(t => t.Asset != null && MatchesTransaction(t, filter))
            .OrderBy(t => t.Date)
            .ThenBy(t => t.Id)
            .ToList();
    }

    /// <summary>
    /// currentFxToBase converts an asset's currency to the base currency; when it is null or
    /// returns a non-positive rate, values stay unconverted (rate 1).
    /// </summary>
    public static PerformanceResult Calculate(
        Portfolio portfolio,
        PerformanceFilter filter,
        Func<Asset, decimal>? currentFxToBase = null)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        ArgumentNullException.ThrowIfNull(filter);

        // The full sorted history is kept alongside the filtered list because quantity and cost
        // basis need transactions from before the period start.
        var transactions = portfolio.Transactions
            .Where(t => t.Asset != null)
            .OrderBy(t => t.Date)
            .ThenBy(t => t.Id)
            .ToList();

        // With no asset transactions, only the filter and its dates are set; every count and
        // amount keeps its default.
        if (transactions.Count == 0)
        {
            return new PerformanceResult
            {
                Filter = filter,
                StartDate = filter.StartDate,
                EndDate = filter.EndDate,
                Breakdown = []
            };
        }

        var filtered = transactions
            .Where(t => MatchesTransaction(t, filter, checkDate: true))
            .ToList();

        var assets = filtered
            .Where(t => t.Asset != null)
            .Select(t => t.Asset!)
            .GroupBy(a => a.Id)
            .Select(g => g.First())
            .ToList();

        // Counts, fees, taxes and dividends come only from filtered transactions. The Count > 0
        // guards are needed because Min and Max throw on an empty sequence.
        var result = new PerformanceResult
        {
            Filter = filter,
            AssetCount = assets.Count,
            TransactionCount = filtered.Count,
            BuyCount = filtered.Count(t => t.Type == TransactionType.Buy),
            SellCount = filtered.Count(t => t.Type == TransactionType.Sell),
            DividendCount = filtered.Count(t => t.Type == TransactionType.Dividend),
            FirstTransactionDate = filtered.Count > 0 ? filtered.Min(t => t.Date) : null,
            LastTransactionDate = filtered.Count > 0 ? filtered.Max(t => t.Date) : null,
            StartDate = filter.StartDate,
            EndDate = filter.EndDate,
            Commissions = filtered.Sum(t => t.Commission),
            MarketFees = filtered.Sum(t => t.MarketFees),
            CurrencyExchangeFees = filtered.Sum(t => t.CurrencyExchangeFee),
            OtherFees = filtered.Sum(t => t.OtherFees),
            Taxes = filtered.Sum(t => t.Taxes),
            TobinTaxes = filtered.Sum(t => t.TobinTax),
            GrossDividends = filtered.Sum(t => t.GrossDividend),
            DividendTaxes = filtered.Sum(t => t.WithholdingTax + t.WithholdingTaxOrigin),
            Breakdown = []
        };

        // For example, gross 100 with withholding 15 and origin withholding 5 gives 80 net.
        result.NetDividends = result.GrossDividends - result.DividendTaxes;
        result.TotalCosts = result.Commissions + result.MarketFees + result.CurrencyExchangeFees
                          + result.OtherFees + result.Taxes + result.TobinTaxes;

        // Only buys inside the period count, summed in portfolio currency.
        result.InvestedCapital = filtered.Where(t => t.Type == TransactionType.Buy).Sum(t => t.TotalAmountPortfolioCurrency);

        var dateRange = GetDateRange(filter);
        // An open-ended period uses DateTime.MaxValue so that all history counts. Comparisons
        // elsewhere use .Date, so the end day is included in full.
        var effectiveEnd = dateRange.EndDate ?? DateTime.MaxValue;

        // Attribute criteria apply but the period does not, so an asset bought before the start
        // and still held is included even if no transaction of it falls inside the period.
        var allAssetsForPosition = transactions
            .Where(t => t.Asset != null && t.Date.Date <= effectiveEnd.Date && MatchesTransaction(t, filter, checkDate: false))
            .Select(t => t.Asset!)
            .GroupBy(a => a.Id)
            .Select(g => g.First())
            .ToList();

        var statusMatchedAssetIds = new HashSet<Guid>();

        // Created once and reused for every asset, each time with a separate one-asset portfolio.
        var engine = CostBasisEngineFactory.Create(portfolio);

        foreach (var asset in allAssetsForPosition)
        {
            // The running quantity walks in WasPositionClosed and WasPositionPartiallyClosed
            // depend on this order. A same-day sell placed first would drive the quantity below
            // zero and count as a close.
            var assetTransactions = transactions.Where(t =>
                    t.Asset != null && t.Asset!.Id == asset.Id && t.Date.Date <= effectiveEnd.Date)
                .OrderBy(t => t.Date)
                .ThenBy(t => t.Type == TransactionType.Sell ? 1 : 0) // Same-day buys before sells
                .ThenBy(t => t.Id)
                .ToList();

            // Restricting the engine to this asset's transactions up to effectiveEnd makes
            // quantity, average cost and realized profit reflect the state at the period end.
            var tempPortfolio = new Portfolio
            {
                CostBasisMethod = portfolio.CostBasisMethod,
                Transactions = new System.Collections.ObjectModel.ObservableCollection<Transaction>(assetTransactions)
            };

            var qty = engine.GetCurrentQuantity(tempPortfolio, asset);
            // Any non-zero quantity, including a negative one, counts as open.
            var isCurrentlyOpen = qty != 0;
            var wasEverClosed = WasPositionClosed(assetTransactions);
            var isPartiallyClosed = WasPositionPartiallyClosed(assetTransactions);

            if (MatchesPositionStatus(isCurrentlyOpen, wasEverClosed, isPartiallyClosed, filter))
            {
                statusMatchedAssetIds.Add(asset.Id);

                if (isCurrentlyOpen)
                {
                    result.OpenPositionCount++;
                    if (isPartiallyClosed) result.PartialPositionCount++;

                    // The current LastPrice is used even when the period ends in the past.
                    // Example: 10 units × 25 × rate 1.1 = 275 in base currency.
                    var lastPrice = asset.LastPrice;
                    var valueInAssetCurrency = qty * lastPrice;
                    var valueInBase = valueInAssetCurrency * FxRate(currentFxToBase, asset);
                    result.MarketValue += valueInBase;

                    // The cost side is qty × average cost in asset currency and is not multiplied
                    // by the FX rate. Unrealized profit therefore subtracts that amount from the
                    // converted market value.
                    var avgCost = engine.GetAverageCost(tempPortfolio, asset);
                    var costInAssetCurrency = qty * avgCost;
                    result.OpenCapital += costInAssetCurrency;
                    result.UnrealizedProfit += (valueInBase - costInAssetCurrency);
                }
                else
                {
                    result.ClosedPositionCount++;
                }

                // Realized profit is added for open and closed positions alike, limited to the
                // period by RealizedFrom.
                var realized = RealizedFrom(engine, tempPortfolio, asset, dateRange.StartDate);
                result.RealizedProfit += realized;
            }
        }

        // Keeps the order of allAssetsForPosition, so breakdown rows follow first appearance in
        // the sorted history.
        var breakdownAssets = allAssetsForPosition.Where(a => statusMatchedAssetIds.Contains(a.Id)).ToList();

        result.Breakdown = BuildBreakdown(filtered, breakdownAssets, transactions, portfolio.CostBasisMethod, engine, effectiveEnd, currentFxToBase, dateRange.StartDate);
        return result;
    }

    // Realized profit only from sales within the period: what was realized before its start is subtracted.
    private static decimal RealizedFrom(ICostBasisEngine engine, Portfolio upToEnd, Asset asset, DateTime? startDate)
    {
        // Example: 500 realized up to the end and 120 realized before the start day gives 380 for
        // the period.
        var realized = engine.GetRealizedProfit(upToEnd, asset);
        if (startDate is null)
            return realized;

        // Takes transactions strictly before the start day; a sale on the start day itself stays
        // in the period.
        var before = new Portfolio
        {
            CostBasisMethod = upToEnd.CostBasisMethod,
            Transactions = new(upToEnd.Transactions.Where(t => t.Date.Date < startDate.Value.Date))
        };
        return realized - engine.GetRealizedProfit(before, asset);
    }

    /// <summary>
    /// Falls back to 1 on a null delegate or a zero or negative rate, so an unknown rate leaves the
    /// value in asset currency instead of zeroing it.
    /// </summary>
    private static decimal FxRate(Func<Asset, decimal>? currentFxToBase, Asset asset)
    {
        if (currentFxToBase == null)
            return 1m;
        var r = currentFxToBase(asset);
        return r > 0 ? r : 1m;
    }

    /// <summary>
    /// Builds one row per asset. Invested capital, dividends and costs come from the filtered
    /// transactions, while quantity, market value and both profits come from that asset's full
    /// history up to effectiveEnd, the same as in Calculate.
    /// </summary>
    private static List<PerformanceBreakdown> BuildBreakdown(
        List<Transaction> filteredTransactions,
        List<Asset> assets,
        List<Transaction> allTransactions,
        CostBasisMethod costBasisMethod,
        ICostBasisEngine engine,
        DateTime effectiveEnd,
        Func<Asset, decimal>? currentFxToBase,
        DateTime? startDate)
    {
        var breakdown = new List<PerformanceBreakdown>();

        foreach (var asset in assets)
        {
            var assetFiltered = filteredTransactions.Where(t => t.Asset != null && t.Asset.Id == asset.Id).ToList();
            var invested = assetFiltered.Where(t => t.Type == TransactionType.Buy).Sum(t => t.TotalAmountPortfolioCurrency);

            // Ordered by date, then Id, without the sells-after-buys tie-break that Calculate
            // applies.
            var assetTransactions = allTransactions.Where(t =>
                    t.Asset != null && t.Asset.Id == asset.Id && t.Date.Date <= effectiveEnd.Date)
                .OrderBy(t => t.Date)
                .ThenBy(t => t.Id)
                .ToList();

            var tempPortfolio = new Portfolio
            {
                CostBasisMethod = costBasisMethod,
                Transactions = new System.Collections.ObjectModel.ObservableCollection<Transaction>(assetTransactions)
            };

            var qty = engine.GetCurrentQuantity(tempPortfolio, asset);
            decimal marketValue = 0;
            decimal unrealizedProfit = 0;

            // For a flat position, market value and unrealized profit stay zero, while realized
            // profit is still computed.
            if (qty != 0)
            {
                marketValue = qty * asset.LastPrice * FxRate(currentFxToBase, asset);
                var cost = qty * engine.GetAverageCost(tempPortfolio, asset);
                unrealizedProfit = marketValue - cost;
            }

            var realizedProfit = RealizedFrom(engine, tempPortfolio, asset, startDate);
            var dividends = assetFiltered.Sum(t => t.DividendNet);
            var costs = assetFiltered.Sum(t => t.TotalCosts);

            breakdown.Add(new PerformanceBreakdown
            {
                Key = asset.Id.ToString(),
                Name = string.IsNullOrWhiteSpace(asset.Name) ? asset.Ticker : asset.Name,
                InvestedCapital = invested,
                MarketValue = marketValue,
                RealizedProfit = realizedProfit,
                UnrealizedProfit = unrealizedProfit,
                Dividends = dividends,
                Costs = costs,
                PositionCount = 1,
                TransactionCount = assetFiltered.Count
            });
        }

        return breakdown;
    }

    /// <summary>
    /// Every active criterion must pass, but within one criterion any listed value is enough. Text
    /// comparisons are ordinal and case-insensitive. checkDate false lets Calculate match
    /// attributes alone when collecting positions.
    /// </summary>
    private static bool MatchesTransaction(Transaction transaction, PerformanceFilter filter, bool checkDate = true)
    {
        if (checkDate && !MatchesDate(transaction.Date, filter)) return false;

        if (transaction.Asset == null) return false;

        if (filter.HasMarketFilter)
        {
            // A null market becomes an empty string, so it matches only an empty entry in the
            // list.
            var assetMarket = transaction.Asset.Market ?? string.Empty;
            if (!filter.Markets.Any(m => string.Equals(m, assetMarket, StringComparison.OrdinalIgnoreCase)))
                return false;
        }

        if (filter.HasAssetTypeFilter && !filter.AssetTypes.Contains(transaction.Asset.Type))
            return false;

        if (filter.HasAssetFilter && !filter.AssetIds.Contains(transaction.Asset.Id))
            return false;

        if (filter.HasSectorFilter)
        {
            // Same null handling as the market: a missing sector matches only an empty entry.
            var assetSector = transaction.Asset.Sector ?? string.Empty;
            if (!filter.Sectors.Any(s => string.Equals(s, assetSector, StringComparison.OrdinalIgnoreCase)))
                return false;
        }

        if (filter.HasBrokerFilter && !filter.Brokers.Any(b => string.Equals(b, transaction.Broker, StringComparison.OrdinalIgnoreCase)))
            return false;

        if (filter.HasAccountFilter && !filter.Accounts.Any(a => string.Equals(a, transaction.Account, StringComparison.OrdinalIgnoreCase)))
            return false;

        if (filter.HasCurrencyFilter && !filter.Currencies.Any(c => string.Equals(c, transaction.Currency, StringComparison.OrdinalIgnoreCase)))
            return false;

        // The search text must appear as a substring of the ticker, asset name or broker.
        if (filter.HasSearchFilter)
        {
            var search = filter.SearchText?.Trim() ?? string.Empty;
            // Blank search text after trimming passes; this is the last check, so returning true
            // here accepts the transaction.
            if (search.Length == 0) return true;

            var ticker = transaction.Asset.Ticker ?? string.Empty;
            var assetName = transaction.Asset.Name ?? string.Empty;
            var broker = transaction.Broker ?? string.Empty;

            if (!ticker.Contains(search, StringComparison.OrdinalIgnoreCase) &&
                !assetName.Contains(search, StringComparison.OrdinalIgnoreCase) &&
                !broker.Contains(search, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Must agree with GetDateRange, which turns the same periods into bounds. Quarter start
    /// example: in August, ((8 − 1) / 3) * 3 + 1 = 7, giving July 1. ByYear without a Year matches
    /// nothing, EspecificMonth without Year or Month matches everything, and the to-date periods
    /// have no upper bound.
    /// </summary>
    private static bool MatchesDate(DateTime date, PerformanceFilter filter)
    {
        var today = DateTime.Today;
        var currentQuarterStart = new DateTime(today.Year, ((today.Month - 1) / 3) * 3 + 1, 1);
        var previousMonth = today.AddMonths(-1);

        return filter.Period switch
        {
            PerformancePeriod.YearToDate => date.Year == today.Year,
            PerformancePeriod.PreviousYear => date.Year == today.Year - 1,
            PerformancePeriod.ByYear => filter.Year.HasValue && date.Year == filter.Year.Value,
            PerformancePeriod.ByYearRange => (!filter.StartYear.HasValue || date.Year >= filter.StartYear.Value) &&
                                            (!filter.EndYear.HasValue || date.Year <= filter.EndYear.Value),
            PerformancePeriod.QuarterToDate => date >= currentQuarterStart,
            PerformancePeriod.PreviousQuarter => date >= currentQuarterStart.AddMonths(-3) && date < currentQuarterStart,
            PerformancePeriod.MonthToDate => date.Year == today.Year && date.Month == today.Month,
            PerformancePeriod.PreviousMonth => date.Year == previousMonth.Year && date.Month == previousMonth.Month,
            PerformancePeriod.EspecificMonth => !filter.Year.HasValue || !filter.Month.HasValue ||
                                              (date.Year == filter.Year.Value && date.Month == filter.Month.Value),
            PerformancePeriod.DateRange => (!filter.StartDate.HasValue || date >= filter.StartDate.Value) &&
                                         (!filter.EndDate.HasValue || date.Date <= filter.EndDate.Value.Date),
            _ => true // All
        };
    }

    /// <summary>
    /// OnlyClosed needs the position to be flat now and to have been brought to zero by a sell at
    /// some point. PartiallyClosed may select positions that are open or flat now. Unknown values
    /// pass everything.
    /// </summary>
    private static bool MatchesPositionStatus(bool isOpen, bool wasEverClosed, bool isPartiallyClosed, PerformanceFilter filter)
    {
        return filter.Status switch
        {
            PositionStatusFilter.All => true,
            PositionStatusFilter.OnlyOpen => isOpen,
            PositionStatusFilter.OnlyClosed => !isOpen && wasEverClosed,
            PositionStatusFilter.PartiallyClosed => isPartiallyClosed,
            _ => true
        };
    }

    /// <summary>
    /// Walks a running quantity over buys and sells (other types are ignored) and returns true at
    /// the first sell that takes it to zero or below. Example: buy 10, sell 4, sell 6 returns true
    /// at the second sell.
    /// </summary>
    private static bool WasPositionClosed(List<Transaction> transactions)
    {
        var quantity = 0m;

        foreach (var transaction in transactions)
        {
            switch (transaction.Type)
            {
                case TransactionType.Buy:
                    quantity += transaction.Quantity;
                    break;

                case TransactionType.Sell:
                    quantity -= transaction.Quantity;
                    if (quantity <= 0)
                    {
                        quantity = 0;
                        return true;
                    }
                    break;
            }
        }

        return false;
    }

    /// <summary>
    /// True when some sell left a smaller but still positive quantity. Example: buy 10 then sell 4
    /// leaves 6, so true; buy 10 then sell 10 leaves 0, so false. Sells made while nothing is held
    /// are ignored.
    /// </summary>
    private static bool WasPositionPartiallyClosed(List<Transaction> transactions)
    {
        var quantity = 0m;
        var hadOpenQuantity = false;
        var wasPartiallyClosed = false;

        foreach (var transaction in transactions)
        {
            switch (transaction.Type)
            {
                case TransactionType.Buy:
                    quantity += transaction.Quantity;
                    break;

                case TransactionType.Sell:
                    if (quantity > 0)
                    {
                        var quantityBeforeSell = quantity;
                        quantity -= transaction.Quantity;
                        hadOpenQuantity = true;

                        // The comparison with quantityBeforeSell excludes sells with zero or
                        // negative quantity.
                        if (quantity > 0 && quantity < quantityBeforeSell)
                        {
                            wasPartiallyClosed = true;
                        }
                        else if (quantity < 0)
                        {
                            // An oversell is clamped to zero so that later buys start from an
                            // empty position.
                            quantity = 0;
                        }
                    }
                    break;
            }
        }

        return hadOpenQuantity && wasPartiallyClosed;
    }

    /// <summary>
    /// Returns inclusive bounds as midnight dates, with null meaning no bound. To-date periods have
    /// no end. Example for PreviousQuarter on February 10: the current quarter starts January 1, so
    /// the range runs from October 1 to December 31 of the previous year.
    /// </summary>
    public static (DateTime? StartDate, DateTime? EndDate) GetDateRange(PerformanceFilter filter)
    {
        ArgumentNullException.ThrowIfNull(filter);

        var today = DateTime.Today;
        var currentQuarterStart = new DateTime(today.Year, ((today.Month - 1) / 3) * 3 + 1, 1);
        var previousMonth = today.AddMonths(-1);

        return filter.Period switch
        {
            PerformancePeriod.YearToDate => (new DateTime(today.Year, 1, 1), null),
            PerformancePeriod.PreviousYear => (new DateTime(today.Year - 1, 1, 1), new DateTime(today.Year - 1, 12, 31)),
            PerformancePeriod.ByYear => filter.Year.HasValue
                ? (new DateTime(filter.Year.Value, 1, 1), new DateTime(filter.Year.Value, 12, 31))
                : (null, null),
            PerformancePeriod.ByYearRange => (
                filter.StartYear.HasValue ? new DateTime(filter.StartYear.Value, 1, 1) : null,
                filter.EndYear.HasValue ? new DateTime(filter.EndYear.Value, 12, 31) : null),
            PerformancePeriod.QuarterToDate => (new DateTime(today.Year, ((today.Month - 1) / 3) * 3 + 1, 1), null),
            PerformancePeriod.PreviousQuarter => (currentQuarterStart.AddMonths(-3), currentQuarterStart.AddDays(-1)),
            PerformancePeriod.MonthToDate => (new DateTime(today.Year, today.Month, 1), null),
            PerformancePeriod.PreviousMonth => (new DateTime(previousMonth.Year, previousMonth.Month, 1),
                new DateTime(previousMonth.Year, previousMonth.Month, DateTime.DaysInMonth(previousMonth.Year, previousMonth.Month))),
            PerformancePeriod.EspecificMonth => filter.Year.HasValue && filter.Month.HasValue
                ? (new DateTime(filter.Year.Value, filter.Month.Value, 1), new DateTime(filter.Year.Value, filter.Month.Value, DateTime.DaysInMonth(filter.Year.Value, filter.Month.Value)))
                : (null, null),
            PerformancePeriod.DateRange => (filter.StartDate, filter.EndDate),
            _ => (null, null)
        };
    }

    /// <summary>
    /// Every enum value in declaration order.
    /// </summary>
    public static List<PerformancePeriod> GetAvailablePeriods()
    {
        return Enum.GetValues<PerformancePeriod>().ToList();
    }

    /// <summary>
    /// Every enum value in declaration order.
    /// </summary>
    public static List<PositionStatusFilter> GetAvailableStatuses()
    {
        return Enum.GetValues<PositionStatusFilter>().ToList();
    }

    /// <summary>
    /// Includes transactions without an asset; newest year first.
    /// </summary>
    public static List<int> GetAvailableYears(Portfolio portfolio)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        
        return portfolio.Transactions
            .Select(t => t.Date.Year)
            .Distinct()
            .OrderByDescending(y => y)
            .ToList();
    }

    /// <summary>
    /// Blank markets are dropped. Duplicates that differ only in case collapse to the first
    /// spelling seen.
    /// </summary>
    public static List<string> GetAvailableMarkets(Portfolio portfolio)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        
        return portfolio.Transactions
            .Where(t => t.Asset != null)
            .Select(t => t.Asset!.Market)
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(m => m)
            .ToList();
    }

    public static List<AssetType> GetAvailableAssetTypes(Portfolio portfolio)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        
        return portfolio.Transactions
            .Where(t => t.Asset != null)
            .Select(t => t.Asset!.Type)
            .Distinct()
            .OrderBy(t => t)
            .ToList();
    }

    public static List<string> GetAvailableSectors(Portfolio portfolio)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        
        return portfolio.Transactions
            .Where(t => t.Asset != null)
            .Select(t => t.Asset!.Sector)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s)
            .ToList();
    }

    /// <summary>
    /// Read straight from transactions, so transactions without an asset still contribute a broker.
    /// </summary>
    public static List<string> GetAvailableBrokers(Portfolio portfolio)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        
        return portfolio.Transactions
            .Select(t => t.Broker)
            .Where(b => !string.IsNullOrWhiteSpace(b))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(b => b)
            .ToList();
    }

    public static List<string> GetAvailableAccounts(Portfolio portfolio)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        
        return portfolio.Transactions
            .Select(t => t.Account)
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(a => a)
            .ToList();
    }

    public static List<string> GetAvailableCurrencies(Portfolio portfolio)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        
        return portfolio.Transactions
            .Select(t => t.Currency)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c)
            .ToList();
    }

    /// <summary>
    /// Unlike the other lists, this one reads Positions rather than Transactions, removes duplicate
    /// assets by Id and sorts them by ticker.
    /// </summary>
    public static List<Asset> GetAvailableAssets(Portfolio portfolio)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        
        return portfolio.Positions
            .Where(p => p.Asset != null)
            .Select(p => p.Asset!)
            .GroupBy(a => a.Id)
            .Select(g => g.First())
            .OrderBy(a => a.Ticker)
            .ToList();
    }

    public static PerformanceFilter CreateFilter()
    {
        return PerformanceFilter.All();
    }

    /// <summary>
    /// Resets the given filter in place instead of returning a new one.
    /// </summary>
    public static void ClearFilter(PerformanceFilter filter)
    {
        ArgumentNullException.ThrowIfNull(filter);
        filter.Clear();
    }
}
