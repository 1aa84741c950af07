/*
 * Holds one asset match returned by a search, and shows it as the ticker padded to eight
 * characters, the name, and the market when one is set.
 */
namespace CYSAREN.Domain.Entities;

public sealed class AssetSearchResult
{
    public string Ticker { get; set; } = "";
    public string Name { get; set; } = "";
    public string Market { get; set; } = "";
    public string Currency { get; set; } = "";

    public string Isin { get; set; } = "";
    public string Country { get; set; } = "";
    public string Provider { get; set; } = "";
    public string Type { get; set; } = "";
    public int? Rank { get; set; }

    public override string ToString()
    {
        // A blank market adds nothing, so no dangling separator is shown.
        var market = string.IsNullOrWhiteSpace(Market) ? "" : " · " + Market;
        return $"{Ticker,-8}   {Name}{market}";
    }
}
