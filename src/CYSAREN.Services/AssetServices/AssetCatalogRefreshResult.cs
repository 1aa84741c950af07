/*
 * Carries one integer count per named source, an upload count, an optional error message and a
 * warnings list.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;

namespace CYSAREN.Services.AssetServices;

public sealed class AssetCatalogRefreshResult
{
    public int CoinGecko { get; set; }
    public int MarketCapRanked { get; set; }
    public int AlphaVantage { get; set; }
    public int NasdaqTrader { get; set; }
    public int EodHd { get; set; }
    public int CnmvFondos { get; set; }
    public int CnmvValores { get; set; }
    public int Uploaded { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Only a null Error means success, so an empty error string still reports failure.
    /// </summary>
    public bool Success => Error == null;
    /// <summary>
    /// The list is get-only and created with the object, so callers add to it but cannot replace
    /// it.
    /// </summary>
    public List<string> Warnings { get; } = new();
}
