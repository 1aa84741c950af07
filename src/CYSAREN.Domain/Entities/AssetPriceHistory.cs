/*
 * Keeps each asset's daily closing prices on a portfolio and merges incoming price series into
 * them. MergeAssetPriceHistory finds the asset's history or creates and attaches one. It keys the
 * stored and incoming points by calendar day so that an incoming close replaces a stored one for
 * the same day, then rewrites the list in date order. GetAssetPriceHistory reads that list back.
 */
namespace CYSAREN.Domain.Entities;

public sealed class AssetPriceHistory
{
    public Guid AssetId { get; set; }

    public string Ticker { get; set; } = string.Empty;

    public List<AssetPricePoint> Prices { get; set; } = [];
}

public sealed class AssetPricePoint
{
    public DateTime Date { get; set; }

    public decimal Close { get; set; }
}

public static class AssetPriceHistoryExtensions
{
    public static void MergeAssetPriceHistory(
        this Portfolio portfolio,
        Guid assetId,
        string ticker,
        IEnumerable<(DateTime Date, decimal Close)> prices)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        ArgumentNullException.ThrowIfNull(prices);

        var history = portfolio.AssetPriceHistories
            .FirstOrDefault(x => x.AssetId == assetId);

        if (history is null)
        {
            history = new AssetPriceHistory
            {
                AssetId = assetId,
                Ticker = ticker
            };

            portfolio.AssetPriceHistories.Add(history);
        }
        else if (!string.IsNullOrWhiteSpace(ticker))
        {
            history.Ticker = ticker;
        }

        // The stored points must hold at most one point per day, because ToDictionary throws on a
        // duplicate key. The merge below keeps it that way.
        var dictionary = history.Prices.ToDictionary(
            p => p.Date.Date,
            p => p);

        foreach (var (date, close) in prices)
        {
            // The time of day is dropped. Two incoming points at 10:00 and 16:00 on the same day
            // collapse into one, and the later one in the sequence wins.
            dictionary[date.Date] = new AssetPricePoint
            {
                Date = date.Date,
                Close = close
            };
        }

        history.Prices =
            dictionary.Values
                .OrderBy(p => p.Date)
                .ToList();
    }

    public static IReadOnlyList<AssetPricePoint> GetAssetPriceHistory(
        this Portfolio portfolio,
        Guid assetId)
    {
        ArgumentNullException.ThrowIfNull(portfolio);

        var history = portfolio.AssetPriceHistories
            .FirstOrDefault(x => x.AssetId == assetId);

        // An unknown asset gives an empty list. Otherwise this is the stored list instance itself.
        return history?.Prices ?? [];
    }
}
