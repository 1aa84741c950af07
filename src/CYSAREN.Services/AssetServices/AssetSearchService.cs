using System.Globalization;
using System.Text;
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;
using CYSAREN.Services.MarketData;

namespace CYSAREN.Services.AssetServices;

/// <summary>
/// Búsqueda y alta de activos: crea el <see cref="Asset"/> de un ticker con los datos del catálogo
/// público, del proveedor de búsqueda y de la cotización, y reúne las reglas de clasificación y de
/// comparación de nombres que usan el resto de servicios.
/// </summary>
public sealed class AssetSearchService
{
    private static readonly AssetSearchService _instance = new();
    public static AssetSearchService Instance => _instance;

    private AssetSearchService() { }

    /// <summary>Motivo del último <see cref="CreateAssetAsync"/> que devolvió null.</summary>
    public string? LastError { get; private set; }

    // Formas jurídicas y palabras de relleno que no distinguen a una compañía de otra.
    private static readonly HashSet<string> _companyNoise = new(StringComparer.Ordinal)
    {
        "inc", "incorporated", "corp", "corporation", "co", "company", "companies", "ltd", "limited", "plc",
        "sa", "sab", "ag", "nv", "se", "spa", "ab", "asa", "oyj", "gmbh", "llc", "lp", "holding", "holdings",
        "group", "the", "and", "of", "de", "del", "la", "el", "y", "class", "ordinary", "shares", "adr", "ads"
    };

    /// <summary>
    /// Crea el activo del ticker. Los datos dados (nombre, mercado, divisa) mandan; lo que falte sale del
    /// catálogo público, de la coincidencia exacta del proveedor de búsqueda y de la cotización. Devuelve
    /// null (con <see cref="LastError"/>) si ninguna fuente reconoce el ticker.
    /// </summary>
    public async Task<Asset?> CreateAssetAsync(string ticker, string? name, string? market, string? currency)
    {
        // Reset on every call, so LastError only ever describes the latest failure.
        LastError = null;
        ticker = ticker?.Trim().ToUpperInvariant() ?? string.Empty;
        if (ticker.Length == 0)
        {
            LastError = "Ticker vacío.";
            return null;
        }

        // The cached catalog profile comes first; the search provider is only queried when the
        // catalog has nothing.
        var profile = await AssetCatalogService.Instance.TryGetCachedProfileAsync(ticker);
        if (profile is null && await AssetSearchManager.Instance.GetAvailableProviderAsync() is { } provider)
        {
            // Only an exact ticker match counts, so a search for "SAN" never adopts the profile of
            // a longer ticker returned alongside it.
            profile = (await provider.SearchAsync(ticker))
                .FirstOrDefault(r => r.Ticker.Equals(ticker, StringComparison.OrdinalIgnoreCase));
        }

        var quote = await MarketDataService.Instance.GetQuoteAsync(ticker, false);
        // Creation fails only when both the profile and the quote are missing; either one alone is
        // enough.
        if (profile is null && !quote.Success)
        {
            LastError = quote.ErrorMessage ?? "ninguna fuente reconoce el ticker.";
            return null;
        }

        // Precedence in every field: caller value, then quote, then profile, skipping blank
        // values.
        var assetName = First(name, quote.CompanyName, profile?.Name) ?? ticker;
        // When the quote failed, the early return above guarantees a profile, so Provider comes
        // from it. Currency falls back to "USD", price to 0, and DataVerified is true only with a
        // successful quote.
        return new Asset
        {
            Ticker = ticker,
            Name = assetName,
            Isin = First(quote.Isin, profile?.Isin) ?? string.Empty,
            Market = First(market, quote.Market, profile?.Market) ?? string.Empty,
            Exchange = First(market, quote.Market, profile?.Market) ?? string.Empty,
            Country = First(quote.Country, profile?.Country) ?? string.Empty,
            Currency = First(currency, quote.Currency, profile?.Currency) ?? "USD",
            Provider = quote.Success ? quote.Provider : profile!.Provider,
            Type = MapAssetType(profile?.Type, ticker, assetName),
            LastPrice = quote.LastPrice ?? 0m,
            LastUpdate = DateTime.Now,
            DataVerified = quote.Success
        };
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed; null when all are blank.
    /// </summary>
    private static string? First(params string?[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();

    /// <summary>
    /// Tipo de activo a partir del tipo que da la fuente (Yahoo "EQUITY"/"ETF"/"MUTUALFUND"/"CRYPTOCURRENCY",
    /// catálogo "fund"/"etf"/"Stock", EODHD "Common Stock"…). Los productos que replican una criptomoneda
    /// son Crypto; sin tipo reconocible decide el nombre (ETF / fondo) y, si no, acción.
    /// </summary>
    public static AssetType MapAssetType(string? type, string? ticker, string? name)
    {
        // Spaces and underscores are removed before matching: "Common Stock" becomes
        // "commonstock", "MUTUAL_FUND" becomes "mutualfund".
        var t = (type ?? string.Empty).Replace(" ", "").Replace("_", "").ToLowerInvariant();
        // Crypto is checked before the type switch, so a product the source calls "ETF" whose name
        // mentions Bitcoin is Crypto.
        if (t is "crypto" or "cryptocurrency" or "digitalcurrency" || LooksLikeCryptoTrackingProduct(ticker, name))
            return AssetType.Crypto;

        switch (t)
        {
            case "etf" or "etp" or "etn" or "etc": return AssetType.ETF;
            case "fund" or "mutualfund": return AssetType.Fund;
            case "reit": return AssetType.REIT;
            case "bond": return AssetType.Bond;
            case "option": return AssetType.Option;
            case "future" or "futures": return AssetType.Future;
            case "index": return AssetType.Index;
            case "currency": return AssetType.Cash;
            case "commodity": return AssetType.Commodity;
            case "warrant": return AssetType.Warrant;
        }

        // Reached for unknown or stock-like types. An ETF, ETP or UCITS word in the name overrides
        // them: type "Stock" with name "X World UCITS ETF" gives ETF.
        var words = NormalizeCompanyWords(name ?? string.Empty);
        if (words.Any(w => w is "etf" or "etp" or "ucits"))
            return AssetType.ETF;
        // Fund words in the name count only when the source gave no type, so "Common Stock" with
        // "Fund" in the name stays Stock.
        if (t.Length == 0 && words.Any(w => w is "fund" or "fondo" or "fi" or "sicav"))
            return AssetType.Fund;
        return AssetType.Stock;
    }

    /// <summary>
    /// Palabras significativas del nombre de una compañía: minúsculas, sin tildes ni signos, sin formas
    /// jurídicas ni palabras de relleno ("Banco Santander, S.A." → ["banco", "santander"]).
    /// </summary>
    public static string[] NormalizeCompanyWords(string name)
    {
        // Dots and apostrophes are removed rather than spaced, so "S.A." becomes "sa" (dropped as
        // noise) and "McDonald's" becomes "mcdonalds". FormD splits accents into separate marks
        // that the loop drops ("Telefónica" becomes "telefonica").
        var text = (name ?? string.Empty).Replace(".", "").Replace("'", "").Normalize(NormalizationForm.FormD);
        var clean = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            // Every other symbol becomes a space: "Coca-Cola" gives ["coca", "cola"].
            clean.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
        }

        // Single-character words and noise words are dropped; a null or empty name gives an empty
        // array.
        return clean.ToString()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length > 1 && !_companyNoise.Contains(w))
            .ToArray();
    }

    // Palabras que delatan un producto cotizado (ETP/ETN/ETF/fondo) que replica una criptomoneda.
    private static readonly string[] _cryptoWords =
        ["BITCOIN", "ETHEREUM", "ETHER", "CRYPTO", "SOLANA", "CARDANO", "LITECOIN", "RIPPLE", "XRP", "POLKADOT", "DOGECOIN"];

    /// <summary>
    /// ¿El ticker o el nombre corresponden a una criptomoneda o a un producto que la replica
    /// (p. ej. "BTC-USD", "iShares Bitcoin Trust", "21Shares Ethereum ETP")?
    /// </summary>
    public static bool LooksLikeCryptoTrackingProduct(string? ticker, string? name)
    {
        // Only BTC- and ETH- pairs are recognised by ticker; other pairs depend on the name.
        var symbol = (ticker ?? string.Empty).Trim().ToUpperInvariant();

        // Pares de criptomonedas tal como los cotiza Yahoo: BTC-USD, ETH-EUR…
        if (symbol.StartsWith("BTC-", StringComparison.Ordinal) || symbol.StartsWith("ETH-", StringComparison.Ordinal))
            return true;

        // Matches whole words of the upper-cased name: "Bitcoin" matches, "Bitcoins" does not. Any
        // word starting with "CRYPTO" matches, such as "CRYPTOCURRENCY". No accents are stripped
        // here.
        var words = new string((name ?? string.Empty).ToUpperInvariant()
                .Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);

        return words.Any(w => _cryptoWords.Contains(w) || w.StartsWith("CRYPTO", StringComparison.Ordinal));
    }
}
