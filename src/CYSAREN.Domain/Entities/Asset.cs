/*
 * Mutable record of one tradable asset: identity codes, listing, classification, a stored last
 * price and status flags. Every string starts empty, Active starts true and Id is a new Guid per
 * instance, so a freshly built asset has no null text fields.
 */
using CYSAREN.Domain.Enums;

namespace CYSAREN.Domain.Entities;

public sealed class Asset
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Ticker { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Isin { get; set; } = string.Empty;
    public string Market { get; set; } = string.Empty;
    public string Exchange { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public string Sector { get; set; } = string.Empty;
    public string ManagingEntity { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    public AssetType Type { get; set; }
    /// <summary>
    /// Only a stored value with nothing here refreshing it; the portfolio report example fills it
    /// from position prices when it is zero or below.
    /// </summary>
    public decimal LastPrice { get; set; }
    public DateTime LastUpdate { get; set; }
    public bool Active { get; set; } = true;
    public bool DataVerified { get; set; }
    public List<string>? Aliases { get; set; }
}
