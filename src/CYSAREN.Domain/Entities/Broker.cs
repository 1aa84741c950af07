/*
 * Settings record for one broker: commission amounts, which import channels it supports, and an
 * Active flag that starts true. Commissions are bare decimals; nothing in this type applies them
 * to an operation.
 */
namespace CYSAREN.Domain.Entities;

public sealed class Broker
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public string Website { get; set; } = string.Empty;
    public decimal BuyCommission { get; set; }
    public decimal SellCommission { get; set; }
    public decimal CustodyCommission { get; set; }
    public decimal CurrencyExchangeFee { get; set; }
    public bool SupportsCsvImport { get; set; }
    public bool SupportsPdfImport { get; set; }
    public bool SupportsApi { get; set; }
    public bool Active { get; set; } = true;
}
