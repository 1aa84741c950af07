/*
 * Targets an imported column can be mapped to; Ignore is the zero value.
 */
namespace CYSAREN.Domain.Enums;

public enum ImportField
{
    Ignore,
    Date,
    TransactionType,
    Ticker,
    Name,
    Quantity,
    Price,
    Commission,
    MarketFees,
    CurrencyExchangeFee,
    OtherFees,
    Taxes,
    Currency,
    Broker,
    Account,
    Notes
}
