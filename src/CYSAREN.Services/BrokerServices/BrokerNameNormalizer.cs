using System.Linq;
using CYSAREN.Domain.Entities;

namespace CYSAREN.Services.BrokerServices;

/// <summary>
/// Normalizes free-text broker names so the same broker typed with different
/// spacing / casing is not treated as several different brokers.
/// Broker is a plain string on <see cref="CYSAREN.Domain.Entities.Transaction"/>, so we
/// key on an alphanumeric-only uppercase form and give every alias the casing of
/// the most human-readable spelling already present in the data.
/// </summary>
public static class BrokerNameNormalizer
{
    /// <summary>Alphanumeric-only, uppercased key used to compare broker names.</summary>
    public static string Key(string? name)
    {
        // Only letters and digits count, uppercased invariantly, so " Bit 2-me " and "BIT2ME"
        // share the key "BIT2ME". A name of only spaces or punctuation gives an empty key.
        var sb = new System.Text.StringBuilder();
        foreach (var c in (name ?? string.Empty).Trim())
            if (char.IsLetterOrDigit(c))
                sb.Append(char.ToUpperInvariant(c));
        return sb.ToString();
    }

    /// <summary>
    /// Returns the display name to use for <paramref name="name"/> given the set of
    /// known names (e.g. all broker names across all portfolios). If an existing
    /// known name shares the same <see cref="Key"/>, its casing is used instead.
    /// </summary>
    public static string Canonicalize(string? name, IEnumerable<string> knownNames)
    {
        var trimmed = (name ?? string.Empty).Trim();
        var key = Key(trimmed);
        // An empty key matches nothing, so the trimmed input is returned instead of merging every
        // punctuation-only name.
        if (key.Length == 0)
            return trimmed;

        var variants = knownNames
            .Where(n => !string.IsNullOrWhiteSpace(n) && Key(n) == key)
            .Select(n => n.Trim());

        // If no known name shares the key, the trimmed input is kept as typed.
        return PickPreferred(variants) ?? trimmed;
    }

    /// <summary>
    /// Rewrites the given transactions so their broker matches the canonical casing
    /// of the majority variant among them.
    /// </summary>
    public static bool NormalizeTransactions(IEnumerable<Portfolio> portfolios)
    {
        // Blank brokers are skipped and left untouched. The list is materialized because it is
        // enumerated twice.
        var transactions = portfolios
            .SelectMany(p => p.Transactions)
            .Where(t => !string.IsNullOrWhiteSpace(t.Broker))
            .ToList();
        // Each group is non-empty, so every key gets a canonical name. With two "Bit2Me" and two
        // "BIT2ME", the counts tie and "Bit2Me" wins.
        var canonicalFor = transactions
            .GroupBy(t => Key(t.Broker))
            .Where(g => g.Key.Length > 0)
            .ToDictionary(g => g.Key, g => PickPreferred(g.Select(t => t.Broker.Trim())));

        bool changed = false;
        foreach (var t in transactions)
        {
            // The comparison is ordinal, so a broker differing only in casing or surrounding
            // whitespace is rewritten to the trimmed canonical form.
            if (canonicalFor.TryGetValue(Key(t.Broker), out var canonical)
                && !string.Equals(t.Broker, canonical, System.StringComparison.Ordinal))
            {
                t.Broker = canonical;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Picks the most frequent variant; ties are broken in favour of the more
    /// human-readable spelling (capitalized with lowercase letters) over
    /// ALLCAPS variants such as "BIT2ME".
    /// </summary>
    private static string? PickPreferred(IEnumerable<string> variants) =>
        variants
            .GroupBy(v => v)
            .OrderByDescending(g => g.Count())
            .ThenByDescending(g => g.Key.Length > 0
                && char.IsUpper(g.Key[0])
                && g.Key.Any(char.IsLower))
            .ThenBy(g => g.Key, System.StringComparer.Ordinal)
            .Select(g => g.Key)
            .FirstOrDefault();
}
