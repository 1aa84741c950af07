using System.Diagnostics.CodeAnalysis;
using CYSAREN.Core.Engines;
using CYSAREN.Domain.Entities;

namespace CYSAREN.Services.AssetServices;

/// <summary>
/// Resolves an unverified placeholder asset into a verified instrument: the old ticker and name are kept as
/// aliases of the verified instrument, and every transaction, corporate action and price history entry in the
/// given portfolios that referenced the old symbol is re-pointed to it.
/// </summary>
public static class AssetResolutionService
{
    /// <summary>
    /// UpdatedReferences counts transactions and corporate actions only, not price histories.
    /// </summary>
    public sealed record Result(Asset Canonical, int UpdatedReferences, bool Merged)
    {
        public IReadOnlyList<string> AliasTexts { get; init; } = [];
        public string SourceIsin { get; init; } = "";
    }

    /// <summary>Is it worth asking? Yes only if the asset is really unverified and the search result is a different symbol.</summary>
    public static bool ShouldResolve([NotNullWhen(true)] Asset? unverified, string? newTicker)
        => unverified is not null && !unverified.DataVerified
           && !string.IsNullOrWhiteSpace(newTicker)
           && !unverified.Ticker.Equals(newTicker.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Merges the unverified asset into the verified one (adding it as an alias), then re-points every
    /// reference in the portfolios to the canonical one. Returns the canonical asset and how many transactions
    /// and corporate actions were re-pointed.
    /// </summary>
    public static Result Resolve(
        AssetRepository repository,
        Asset unverified,
        Asset verified,
        IEnumerable<Portfolio> portfolios)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(unverified);
        ArgumentNullException.ThrowIfNull(verified);

        // These values are captured before any mutation because CopyData overwrites the unverified
        // asset's ticker, name and ISIN when binding in place.
        var oldTicker = unverified.Ticker;
        var oldId = unverified.Id;
        var aliasNames = (unverified.Aliases ?? []).ToList();
        aliasNames.Add(oldTicker);
        aliasNames.Add(unverified.Name);
        var sourceIsin = unverified.Isin;
        var existing = repository.Find(verified.Ticker);
        // A merge happens only when a different asset already holds the verified ticker. If Find
        // returns the unverified asset itself, it is bound in place.
        var merged = existing is not null && !ReferenceEquals(existing, unverified);
        Asset canonical;

        if (merged)
        {
            // This keeps the existing price when the search result has none.
            if (verified.LastPrice <= 0)
            {
                verified.LastPrice = existing!.LastPrice;
            }

            // AddOrUpdate copies onto the existing instance and returns it, so the canonical asset
            // keeps the stored identity.
            canonical = repository.AddOrUpdate(verified);
            repository.Remove(unverified);
        }
        else
        {
            // The search returned the stored instrument (or the same verified symbol): bind in place.
            CopyData(verified, unverified);

            repository.Save();
            canonical = unverified;
        }

        // Aliases are added after the canonical ticker is final, so AddAliases can skip the ticker
        // itself.
        AddAliases(canonical, aliasNames);
        repository.Save();

        var updated = 0;
        var engine = new PortfolioEngine();

        foreach (var portfolio in portfolios)
        {
            var before = updated;

            foreach (var tx in portfolio.Transactions)
            {
                // This matches by reference, Id or old ticker. In the bind-in-place path the
                // reference is already the canonical one but still counts, which triggers a
                // rebuild.
                if (Matches(tx.Asset, unverified, oldTicker))
                {
                    tx.Asset = canonical;
                    updated++;
                }
            }

            foreach (var action in portfolio.CorporateActions)
            {
                if (Matches(action.Asset, unverified, oldTicker))
                {
                    action.Asset = canonical;
                    updated++;
                }
            }

            // Manual price overrides recorded under the placeholder symbol follow the instrument.
            foreach (var priceHistory in portfolio.AssetPriceHistories.Where(history =>
                         history.AssetId == oldId || history.Ticker.Equals(oldTicker, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                // When merged, the placeholder's entries are dropped rather than moved. Otherwise
                // only their ticker is rewritten and AssetId is kept.
                if (merged)
                {
                    portfolio.AssetPriceHistories.Remove(priceHistory);
                }
                else
                {
                    priceHistory.Ticker = canonical.Ticker;
                }
            }

            // Only portfolios with re-pointed transactions or actions are rebuilt. Price history
            // changes alone trigger no rebuild.
            if (updated != before)
            {
                engine.Rebuild(portfolio);
            }
        }

        return new Result(canonical, updated, merged)
        {
            AliasTexts = aliasNames.Where(text => !string.IsNullOrWhiteSpace(text)).ToList(),
            SourceIsin = sourceIsin ?? ""
        };
    }

    private static bool Matches(Asset? asset, Asset unverified, string oldTicker)
        => asset is not null && (ReferenceEquals(asset, unverified) || asset.Id == unverified.Id
                                                                  || asset.Ticker.Equals(oldTicker, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Aliases are identifiers (ISIN/ticker/name) by which an instrument already in the database can also be
    /// recognized: e.g. an ISIN that resolves to the same ETF under a different ticker.
    /// </summary>
    public static string NormalizeAlias(string? text)
        => new((text ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Is any of the candidate identifiers a known alias of the asset? Used to recognize
    /// existing instruments instead of creating a new asset, e.g. when an ISIN maps to the same
    /// ETF under a different ticker lookup.
    /// </summary>
    public static bool MatchesAlias(Asset asset, params string[] candidates)
    {
        if (asset.Aliases is not { Count: > 0 })
        {
            return false;
        }

        // Candidates that normalize to empty are dropped, so punctuation-only input never matches.
        var keys = candidates.Select(NormalizeAlias).Where(k => k.Length > 0).ToList();

        return keys.Count > 0 && asset.Aliases.Any(a => keys.Contains(NormalizeAlias(a)));
    }

    private static void AddAliases(Asset canonical, IEnumerable<string> names)
    {
        canonical.Aliases ??= [];
        var ticker = NormalizeAlias(canonical.Ticker);

        foreach (var name in names)
        {
            var key = NormalizeAlias(name);
            // Empty keys, the ticker itself and aliases equal after normalization are skipped. The
            // trimmed original text is stored.
            if (key.Length == 0 || key == ticker
                || canonical.Aliases.Any(a => NormalizeAlias(a) == key))
            {
                continue;
            }

            canonical.Aliases.Add(name.Trim());
        }
    }

    /// <summary>Binds the verified data to the asset in place, keeping its identity (and therefore its holdings in the portfolios).</summary>
    private static void CopyData(Asset from, Asset to)
    {
        to.Ticker = from.Ticker;
        to.Name = from.Name;
        to.Isin = from.Isin;
        to.Market = from.Market;
        to.Country = from.Country;
        to.Currency = from.Currency;
        to.ManagingEntity = from.ManagingEntity;
        to.Type = from.Type;

        // A non-positive price does not overwrite a known one, and LastUpdate changes only
        // together with the price.
        if (from.LastPrice > 0)
        {
            to.LastPrice = from.LastPrice;
            to.LastUpdate = DateTime.Now;
        }

        to.DataVerified = true;
    }
}
