namespace CYSAREN.Services.AssetServices;

/// <summary>
/// Búsqueda y alta de activos. Por ahora solo la regla que usa AssetRepository
/// (el resto de miembros llega con la búsqueda de activos, issue 8).
/// </summary>
public sealed class AssetSearchService
{
    // Palabras que delatan un producto cotizado (ETP/ETN/ETF/fondo) que replica una criptomoneda.
    private static readonly string[] _cryptoWords =
        ["BITCOIN", "ETHEREUM", "ETHER", "CRYPTO", "SOLANA", "CARDANO", "LITECOIN", "RIPPLE", "XRP", "POLKADOT", "DOGECOIN"];

    /// <summary>
    /// ¿El ticker o el nombre corresponden a una criptomoneda o a un producto que la replica
    /// (p. ej. "BTC-USD", "iShares Bitcoin Trust", "21Shares Ethereum ETP")?
    /// </summary>
    public static bool LooksLikeCryptoTrackingProduct(string? ticker, string? name)
    {
        var symbol = (ticker ?? string.Empty).Trim().ToUpperInvariant();

        // Pares de criptomonedas tal como los cotiza Yahoo: BTC-USD, ETH-EUR…
        if (symbol.StartsWith("BTC-", StringComparison.Ordinal) || symbol.StartsWith("ETH-", StringComparison.Ordinal))
            return true;

        var words = new string((name ?? string.Empty).ToUpperInvariant()
                .Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);

        return words.Any(w => _cryptoWords.Contains(w) || w.StartsWith("CRYPTO", StringComparison.Ordinal));
    }
}
