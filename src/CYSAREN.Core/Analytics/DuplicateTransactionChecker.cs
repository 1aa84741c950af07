/*
 * Finds existing transactions that may duplicate a candidate. An existing one must share the
 * candidate's asset, by id or case-insensitive ticker, and its type, and fall within three
 * calendar days. Dividends are then compared on gross dividend, other types on quantity and price.
 * A match is Exact when day and values are equal, otherwise Similar when values differ by at most
 * one percent, and Exact matches come first, each group ordered by date.
 */
using CYSAREN.Domain.Enums;
using CYSAREN.Domain.Entities;

namespace CYSAREN.Core.Analytics;

public sealed class DuplicateMatch
{
    public Transaction ExistingTransaction { get; }

    public DuplicateMatchLevel Level { get; }

    public DuplicateMatch(Transaction existingTransaction, DuplicateMatchLevel level)
    {
        ExistingTransaction = existingTransaction;
        Level = level;
    }
}

public static class DuplicateTransactionChecker
{
    private const int SimilarDateWindowDays = 3;

    private const decimal SimilarTolerance = 0.01m;

    public static List<DuplicateMatch> FindPotentialDuplicates(
        Transaction candidate,
        IEnumerable<Transaction> existingTransactions)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(existingTransactions);

        // A candidate without an asset cannot be matched, so an empty list is returned.
        if (candidate.Asset is null) return new List<DuplicateMatch>();

        var matches = new List<DuplicateMatch>();

        foreach (var existing in existingTransactions)
        {
            // Skips the candidate itself when the collection already contains it.
            if (ReferenceEquals(existing, candidate)) continue;
            if (existing.Asset is null) continue;

            bool sameAsset = existing.Asset.Id == candidate.Asset.Id
                             || string.Equals(existing.Asset.Ticker, candidate.Asset.Ticker, StringComparison.OrdinalIgnoreCase);

            if (!sameAsset) continue;
            if (existing.Type != candidate.Type) continue;

            // Compares calendar days only, ignoring time of day: the 1st against the 4th gives 3
            // and passes, against the 5th gives 4 and is dropped.
            int dateDiff = Math.Abs((existing.Date.Date - candidate.Date.Date).Days);
            if (dateDiff > SimilarDateWindowDays) continue;

            bool sameDate = dateDiff == 0;

            bool sameValues;
            bool similarValues;

            if (candidate.Type == TransactionType.Dividend)
            {
                var existingAmount = existing.GrossDividend;
                var candidateAmount = candidate.GrossDividend;
                similarValues = IsWithinTolerance(existingAmount, candidateAmount);
                sameValues = existingAmount == candidateAmount;
            }
            else
            {
                var existingAmount = existing.Quantity;
                var candidateAmount = candidate.Quantity;
                var existingPrice = existing.Price;
                var candidatePrice = candidate.Price;
                similarValues = IsWithinTolerance(existingAmount, candidateAmount) && IsWithinTolerance(existingPrice, candidatePrice);
                sameValues = existingAmount == candidateAmount && existingPrice == candidatePrice;
            }

            // Equal values on a different day fall through to Similar, because equal values are
            // always within tolerance.
            if (sameDate && sameValues)
            {
                matches.Add(new DuplicateMatch(existing, DuplicateMatchLevel.Exact));
            }
            else if (similarValues)
            {
                matches.Add(new DuplicateMatch(existing, DuplicateMatchLevel.Similar));
            }
        }

        return matches
            .OrderByDescending(m => m.Level == DuplicateMatchLevel.Exact)
            .ThenBy(m => m.ExistingTransaction.Date)
            .ToList();
    }

    /// <summary>
    /// Relative difference against the larger magnitude: 100 and 100.5 give 0.5 / 100.5, about
    /// 0.005, which passes; 100 and 102 give about 0.0196, which fails.
    /// </summary>
    private static bool IsWithinTolerance(decimal a, decimal b)
    {
        if (a == 0 && b == 0) return true;
        var max = Math.Max(Math.Abs(a), Math.Abs(b));
        if (max == 0) return true;
        return Math.Abs(a - b) / max <= SimilarTolerance;
    }
}
