namespace CYSAREN.Services.ReportServices;

using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;
using CYSAREN.Services.BrokerServices;

// Computes the Modelo 720 (foreign assets declaration) report.
//
// Relevant assets (see ForeignAssetCategory):
//   Account     — bank accounts abroad, entered manually by the user.
//   Securities  — positions held at broker accounts abroad, computed from transactions.
//   Real Estate — property abroad, entered manually by the user.
//
// What counts as a securities position:
// - Broker accounts abroad: open security positions at the cutoff date are reported.
// - SPAIN brokers: skipped, they are not foreign assets.
// - UNKNOWN country brokers: flagged in BrokersWithUnknownCountry for user reclassification.

public static class Modelo720Calculator
{
    public const decimal DeclarationThreshold = 50_000m;

    public static Modelo720Result BuildReport(IEnumerable<Transaction> allTransactions,
        IReadOnlyList<PortfolioPosition> yearEndPositions, DateTime cutoffDate,
        IEnumerable<ForeignAssetManualEntry>? manualEntries = null,
        Func<string, Broker?>? brokerLookup = null)
    {
        ArgumentNullException.ThrowIfNull(allTransactions);
        ArgumentNullException.ThrowIfNull(yearEndPositions);

        brokerLookup ??= BrokerManager.Instance.Find;

        // Use FIFO lot tracking per (asset, broker) pair so that each broker's open quantity
        // is independent. This ensures that an asset sold at broker A is not incorrectly
        // attributed to broker B just because both brokers appear in the transaction history.
        var openByBroker = GetOpenQuantitiesByBroker(allTransactions, cutoffDate);
        // Only the asset and its closing price are taken from here; quantity comes from the
        // per-broker lots. Duplicate positions for an asset keep the first.
        var positionByAssetId = yearEndPositions
            .GroupBy(p => p.Asset.Id)
            .ToDictionary(g => g.Key, g => g.First());

        var result = new Modelo720Result();
        var unknownCountryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (assetId, brokerKey, qty) in openByBroker)
        {
            // Open lots whose asset has no year-end position are dropped, since no closing price
            // is available.
            if (!positionByAssetId.TryGetValue(assetId, out var pos)) continue;
            var broker = brokerLookup(brokerKey);

            if (broker == null || string.IsNullOrWhiteSpace(broker.Country))
            {
                // Skip blank broker keys (no broker attributed — can't classify).
                if (!string.IsNullOrWhiteSpace(brokerKey)) unknownCountryNames.Add(brokerKey);
                continue;
            }

            // Only the spellings in IsSpain count as Spain; any other country name is reported.
            if (IsSpain(broker.Country)) continue;

            result.Positions.Add(new Modelo720BrokerAsset
            {
                Broker = broker,
                BrokerName = brokerKey,
                Asset = pos.Asset,
                Quantity = qty,
                ClosingPrice = pos.CurrentPrice,
            });
        }

        // Sorted for stable output. The case-insensitive set keeps the first spelling seen, so
        // "ibkr" and "IBKR" appear once.
        result.BrokersWithUnknownCountry = unknownCountryNames.OrderBy(b => b).ToList();

        if (manualEntries != null)
        {
            result.BankAccounts = manualEntries
                .Where(e => e.Category == ForeignAssetCategory.Account)
                .ToList();
            result.RealEstate = manualEntries
                .Where(e => e.Category == ForeignAssetCategory.RealEstate)
                .ToList();
        }

        return result;
    }

    private static bool IsSpain(string country)
    {
        var c = country.Trim();
        return c.Equals("España", StringComparison.OrdinalIgnoreCase)
            || c.Equals("Espana", StringComparison.OrdinalIgnoreCase)
            || c.Equals("ES", StringComparison.OrdinalIgnoreCase)
            || c.Equals("Spain", StringComparison.OrdinalIgnoreCase);
    }

    // Returns (AssetId, BrokerKey, OpenQuantity) for every (asset, broker) pair that still
    // holds shares at the cutoff. FIFO queues are maintained per (asset, broker) so each
    // broker's position is independent. Transactions with a blank broker map to key "",
    // which the caller skips (no broker means we can't classify for Modelo 720).
    private static List<(Guid AssetId, string BrokerKey, decimal Qty)> GetOpenQuantitiesByBroker(
        IEnumerable<Transaction> allTransactions, DateTime cutoffDate)
    {
        // Comparing date parts includes trades made any time on the cutoff day. Ordering by Id
        // breaks ties so FIFO is deterministic.
        var sortedTxs = allTransactions
            .Where(t => t.Asset != null && t.Date.Date <= cutoffDate.Date
                     && (t.Type == TransactionType.Buy || t.Type == TransactionType.Sell))
            .OrderBy(t => t.Date)
            .ThenBy(t => t.Id)
            .ToList();

        // (AssetId, BrokerKey) → FIFO queue of lots for that pair.
        var queues = new Dictionary<(Guid, string), Queue<BrokerLot>>();

        foreach (var tx in sortedTxs)
        {
            var broker = tx.Broker ?? "";
            var key = (tx.Asset.Id, broker);
            if (!queues.TryGetValue(key, out var queue))
            {
                queue = new Queue<BrokerLot>();
                queues[key] = queue;
            }

            if (tx.Type == TransactionType.Buy)
            {
                queue.Enqueue(new BrokerLot { Quantity = tx.Quantity });
            }
            else
            {
                var toSell = tx.Quantity;
                // A sale larger than the open lots stops when the queue empties; the excess is
                // discarded, never creating a negative position.
                while (toSell > 0 && queue.Count > 0)
                {
                    var lot = queue.Peek();
                    var sell = Math.Min(lot.Quantity, toSell);
                    lot.Quantity -= sell;
                    toSell -= sell;
                    // Example: buy 10, buy 5, sell 12 dequeues the first lot and leaves 3 in the
                    // second.
                    if (lot.Quantity <= 0) queue.Dequeue();
                }
            }
        }

        var result = new List<(Guid, string, decimal)>();
        foreach (var (pair, queue) in queues)
        {
            var open = queue.Sum(l => l.Quantity);
            // Fully sold pairs are omitted.
            if (open > 0) result.Add((pair.Item1, pair.Item2, open));
        }
        return result;
    }

    /// <summary>
    /// A class, not a struct, so reducing the Quantity of the lot returned by Peek changes the lot
    /// stored in the queue.
    /// </summary>
    private sealed class BrokerLot
    {
        public decimal Quantity;
    }
}
