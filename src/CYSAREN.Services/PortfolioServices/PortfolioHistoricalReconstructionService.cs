/*
 * Rebuilds a portfolio's past state from its transactions, its corporate actions and fetched daily
 * closing prices. GetPositionsAtDateAsync returns the quantity held of each asset on a given day,
 * priced at the latest close within a ten-day lookback, and lists the tickers that could not be
 * priced. ReconstructAsync fetches each ticker's history for a range, hands it to the portfolio's
 * price merge, and then writes or updates one snapshot for each quoted day in the range. Both use
 * QuantityAtDate, which replays transactions in order and applies corporate actions between them.
 * Snapshots also use CalculateOpenCost for an average-cost basis, and they change
 * portfolio.History in place.
 */
using System.Linq;
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;
using CYSAREN.Services.MarketData;

namespace CYSAREN.Services.PortfolioServices;

public sealed class PortfolioHistoricalReconstructionService
{
    private readonly HistoricalMarketDataService _marketDataService;

    public PortfolioHistoricalReconstructionService()
    {
        _marketDataService = new HistoricalMarketDataService();
    }

    public async Task<HistoricalPositionsResult> GetPositionsAtDateAsync(Portfolio portfolio, DateTime date, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        var positions = new List<HistoricalPosition>();
        var failedTickers = new List<string>();
        // Only the calendar day is compared, so a transaction later on the target day still
        // counts; transactions without an asset are dropped.
        var txs = portfolio.Transactions.Where(t => t.Date.Date <= date.Date && t.Asset is not null).ToList();
        // With nothing to replay, an empty result is returned and no prices are fetched.
        if (txs.Count == 0) return new HistoricalPositionsResult(positions, failedTickers);
        // The ten-day window lets a weekend or holiday date still find an earlier close, such as
        // the Friday close for a Sunday.
        var fromDate = date.Date.AddDays(-10);
        foreach (var g in txs.GroupBy(t => t.Asset!.Id))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Every transaction in the group shares the same Asset.Id, so the first one's Asset
            // represents the group.
            var asset = g.First().Asset!;
            // An asset without a ticker is skipped silently and appears neither in the positions
            // nor in the failed tickers.
            if (string.IsNullOrWhiteSpace(asset.Ticker)) continue;
            var qty = QuantityAtDate(portfolio, asset.Id, g, date.Date);
            // Closed or net-negative holdings are left out before any price request is made.
            if (qty <= 0) continue;
            var history = await _marketDataService.GetHistoryAsync(asset.Ticker, fromDate, date.Date, cancellationToken);
            var price = history.Where(p => p.Date <= date.Date).OrderByDescending(p => p.Date).FirstOrDefault();
            if (price is null)
            {
                // A held asset with no close in the window is reported by its ticker, so callers
                // can tell missing data apart from a closed position.
                failedTickers.Add(asset.Ticker);
                continue;
            }
            positions.Add(new HistoricalPosition { Asset = asset, Quantity = qty, Price = price.Close, PriceDate = price.Date });
        }
        // Positions are sorted by ticker, while failed tickers keep the order of the asset groups.
        return new HistoricalPositionsResult(positions.OrderBy(p => p.Asset.Ticker).ToList(), failedTickers);
    }

    public async Task ReconstructAsync(Portfolio portfolio, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(portfolio);

        if (endDate.Date < startDate.Date)
        {
            return;
        }

        // Transactions before startDate are kept because they set the quantities and costs on the
        // first snapshot day.
        var transactions = portfolio.Transactions
            .Where(t => t.Date.Date <= endDate.Date)
            .OrderBy(t => t.Date)
            .ToList();

        if (transactions.Count == 0)
        {
            return;
        }

        var assets = transactions
            .Where(t => t.Asset is not null)
            .Select(t => t.Asset!)
            .DistinctBy(a => a.Id)
            .ToList();

        var historyByAsset = new Dictionary<Guid, IReadOnlyList<HistoricalPrice>>();

        foreach (var asset in assets)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (string.IsNullOrWhiteSpace(asset.Ticker))
            {
                continue;
            }

            // History is fetched for the exact range with no lookback, so snapshot days before an
            // asset's first quote fall back in BuildSnapshotForDate.
            var history = await _marketDataService.GetHistoryAsync(
                asset.Ticker,
                startDate,
                endDate,
                cancellationToken);

            // An empty history is stored too, so the asset is still found in historyByAsset, and
            // MinBy over an empty list yields null, which leads to the LastPrice or cost fallback.
            historyByAsset[asset.Id] = history;

            if (history.Count > 0)
            {
                portfolio.MergeAssetPriceHistory(
                    asset.Id,
                    asset.Ticker,
                    history.Select(h => (h.Date, h.Close)));
            }
        }

        // Snapshot days are the union of all quoted days across assets, so a day with no quote for
        // any asset gets no snapshot.
        var dates = historyByAsset.Values
            .SelectMany(x => x)
            .Select(x => x.Date.Date)
            .Distinct()
            .OrderBy(x => x)
            .ToList();

        foreach (var date in dates)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (date < startDate.Date || date > endDate.Date)
            {
                continue;
            }

            BuildSnapshotForDate(portfolio, transactions, historyByAsset, date);
        }
    }

    private static void BuildSnapshotForDate(
        Portfolio portfolio,
        IReadOnlyList<Transaction> transactions,
        IReadOnlyDictionary<Guid, IReadOnlyList<HistoricalPrice>> historyByAsset,
        DateTime date)
    {
        // Transactions are already in date order, so each per-asset group keeps that order.
        var relevantTransactions = transactions
            .Where(t => t.Date.Date <= date)
            .ToList();

        if (relevantTransactions.Count == 0)
        {
            return;
        }

        decimal marketValue = 0m;
        decimal totalCost = 0m;

        var positionsByAsset = relevantTransactions
            .Where(t => t.Asset is not null)
            .GroupBy(t => t.Asset!.Id);

        foreach (var group in positionsByAsset)
        {
            var asset = group.First().Asset!;

            var quantity = QuantityAtDate(portfolio, asset.Id, group, date);

            if (quantity <= 0)
            {
                continue;
            }

            // The cost basis uses the same transactions up to the snapshot date as the quantity.
            decimal openCost = CalculateOpenCost(portfolio, asset.Id, group);
            totalCost += openCost;

            // Sin cotización (sin ticker o sin histórico), como PortfolioHistoryReconstructor: el último
            // precio conocido del activo o, sin él, su coste; con histórico que empieza después
            // de la fecha, su primera cotización.
            if (!historyByAsset.TryGetValue(asset.Id, out var priceHistory))
            {
                marketValue += asset.LastPrice > 0m ? quantity * asset.LastPrice : openCost;
                continue;
            }

            // This takes the latest close on or before the date and otherwise the earliest close;
            // for example, history that starts two days after the snapshot date supplies its first
            // close.
            var price = priceHistory
                .Where(p => p.Date <= date)
                .OrderByDescending(p => p.Date)
                .FirstOrDefault() ?? priceHistory.MinBy(p => p.Date);

            // Reached only when the asset's history list is empty.
            if (price is null)
            {
                marketValue += asset.LastPrice > 0m ? quantity * asset.LastPrice : openCost;
                continue;
            }

            marketValue += quantity * price.Close;
        }

        var unrealizedProfit = marketValue - totalCost;

        // Cash settlements of all corporate actions up to the date are summed across every asset,
        // not only the assets still held.
        var realizedProfit = portfolio.CorporateActions
            .Where(a => a.Date.Date <= date)
            .Sum(a => a.CashSettlement);

        var totalProfit = unrealizedProfit + realizedProfit;

        // Matching by calendar day makes reruns update the existing snapshot instead of adding a
        // duplicate.
        var snapshot = portfolio.History.FirstOrDefault(x => x.Date.Date == date);

        if (snapshot is null)
        {
            portfolio.History.Add(new PortfolioSnapshot
            {
                Date = date,
                TotalCost = totalCost,
                MarketValue = marketValue,
                Profit = unrealizedProfit,
                TotalProfit = totalProfit,
                RealizedProfit = realizedProfit,
                Dividends = 0m,
                ReturnPct = totalCost == 0
                    ? 0m
                    : unrealizedProfit / totalCost * 100m
            });

            return;
        }

        // Updating leaves Dividends as stored, while a new snapshot sets it to 0.
        snapshot.TotalCost = totalCost;
        snapshot.MarketValue = marketValue;
        snapshot.Profit = unrealizedProfit;
        snapshot.RealizedProfit = realizedProfit;
        snapshot.TotalProfit = totalProfit;
        snapshot.ReturnPct = totalCost == 0
            ? 0m
            : unrealizedProfit / totalCost * 100m;
    }

    // Títulos en la fecha: las compras suman y las ventas restan (dividendos, intereses y gastos no
    // mueven títulos); cada operación corporativa se aplica a los títulos de ese momento, tras las
    // operaciones del mismo día y antes de las posteriores.
    private static decimal QuantityAtDate(Portfolio portfolio, Guid assetId, IEnumerable<Transaction> transactions, DateTime date)
    {
        // Actions on the target day are included, and actions with a null Asset never match.
        var actions = portfolio.CorporateActions
            .Where(a => a.Asset?.Id == assetId && a.Date.Date <= date.Date)
            .OrderBy(a => a.Date)
            .ToList();
        var quantity = 0m;
        var next = 0;

        foreach (var tx in transactions.Where(t => t.Date.Date <= date.Date).OrderBy(t => t.Date))
        {
            // The strict "<" applies a same-day action after that day's trades: buying 10 on a day
            // with a ratio-2 action ends with 20.
            while (next < actions.Count && actions[next].Date.Date < tx.Date.Date)
                quantity = CalculateHistoricalQuantity(quantity, actions[next++]);

            // Transaction types other than Buy and Sell add 0.
            quantity += tx.Type == TransactionType.Buy ? tx.Quantity
                : tx.Type == TransactionType.Sell ? -tx.Quantity
                : 0m;
        }

        // Actions left over after the last transaction, up to the date, are applied at the end.
        while (next < actions.Count)
            quantity = CalculateHistoricalQuantity(quantity, actions[next++]);

        return quantity;
    }

    internal static decimal CalculateHistoricalQuantity(decimal quantity, CorporateAction action)
    {
        // A zero or negative holding becomes 0, so an oversold position is reset before the ratio
        // applies.
        if (quantity <= 0)
        {
            return 0m;
        }

        // A ratio of zero or below leaves the quantity unchanged.
        if (action.Ratio <= 0)
        {
            return quantity;
        }

        // Fractions are dropped: 15 shares at ratio 0.5 become 7, and 10 at ratio 3 become 30.
        return Math.Truncate(quantity * action.Ratio);
    }

    // Coste de los títulos abiertos; como en QuantityAtDate, cada operación corporativa ajusta los
    // títulos antes de las operaciones posteriores, para que una venta tras un split se compare
    // con los títulos de ese momento.
    private static decimal CalculateOpenCost(Portfolio portfolio, Guid assetId, IEnumerable<Transaction> transactions)
    {
        // Actions here are not limited by date; only those dated before some later transaction's
        // day are applied, because the quantity matters only when a sale is measured.
        var actions = portfolio.CorporateActions
            .Where(a => a.Asset?.Id == assetId)
            .OrderBy(a => a.Date)
            .ToList();
        var next = 0;
        decimal quantity = 0m;
        decimal costBasis = 0m;

        foreach (var tx in transactions.OrderBy(t => t.Date))
        {
            while (next < actions.Count && actions[next].Date.Date < tx.Date.Date)
                quantity = CalculateHistoricalQuantity(quantity, actions[next++]);

            if (tx.Type == TransactionType.Buy)
            {
                quantity += tx.Quantity;
                // A buy adds its full amount in the portfolio currency.
                costBasis += tx.TotalAmountPortfolioCurrency;
                continue;
            }

            // Dividends, fees and other non-trade types are skipped, and so is a sale while
            // nothing is held.
            if (tx.Type != TransactionType.Sell || quantity <= 0m)
            {
                continue;
            }

            // A sale larger than the holding is capped at the holding.
            var sellQuantity = Math.Min(tx.Quantity, quantity);
            // Example: 10 shares cost 1000, and a ratio-2 split makes 20 shares at an average of
            // 50; selling 5 removes 250, leaving 750 for 15 shares.
            var averageCost = costBasis / quantity;

            costBasis -= averageCost * sellQuantity;
            quantity -= sellQuantity;

            // Once the holding is used up, both totals are reset, so a later buy starts from a
            // clean basis.
            if (quantity <= 0m)
            {
                quantity = 0m;
                costBasis = 0m;
            }
        }

        return costBasis;
    }
}

/// <summary>
/// Holds one asset's holding on a date with the close used to price it; MarketValue is recomputed
/// on each read.
/// </summary>
public sealed class HistoricalPosition
{
    public Asset Asset { get; set; }
    public decimal Quantity { get; set; }
    public decimal Price { get; set; }
    public DateTime PriceDate { get; set; }
    public decimal MarketValue => Quantity * Price;
}

/// <summary>
/// Pairs the priced positions with the tickers that had no close in the lookback window.
/// </summary>
public sealed class HistoricalPositionsResult
{
    public HistoricalPositionsResult(
        List<HistoricalPosition> positions,
        List<string> failedTickers)
    {
        Positions = positions;
        FailedTickers = failedTickers;
    }

    public List<HistoricalPosition> Positions { get; }
    public List<string> FailedTickers { get; }
}
