/*
 * Converts a transaction's quantity, price and fee fields into portfolio-currency amounts for the
 * cost basis engines. A buy's cost is the gross amount plus all fees. A sale's value is the gross
 * amount of the sold quantity minus a pro rata share of the fees. Both are multiplied by the
 * exchange rate.
 */
using CYSAREN.Domain.Entities;

namespace CYSAREN.Core.CostBasis;

public static class CostCalculator
{
    public static decimal GetPortfolioCost(Transaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);

        var gross = transaction.Quantity * transaction.Price;
        var costs = GetOperationCosts(transaction);
        // A zero or negative rate is treated as 1, leaving amounts in the transaction's own
        // currency.
        var exchangeRate = transaction.ExchangeRate > 0
            ? transaction.ExchangeRate
            : 1;

        return (gross + costs) * exchangeRate;
    }

    public static decimal GetOperationCosts(Transaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);

        return transaction.Commission
            + transaction.MarketFees
            + transaction.CurrencyExchangeFee
            + transaction.OtherFees
            + transaction.Taxes
            + transaction.TobinTax;
    }

    public static decimal GetUnitCost(Transaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);

        // A non-positive quantity gives 0 instead of dividing by zero.
        return transaction.Quantity <= 0
            ? 0
            : GetPortfolioCost(transaction) / transaction.Quantity;
    }

    public static decimal GetPortfolioSaleValue(
        Transaction transaction,
        decimal quantity)
    {
        ArgumentNullException.ThrowIfNull(transaction);

        if (quantity <= 0 || transaction.Quantity <= 0)
        {
            return 0;
        }

        // Requests beyond the transaction's quantity are capped at it.
        var soldQuantity = Math.Min(quantity, transaction.Quantity);
        var grossValue = soldQuantity * transaction.Price;
        // Fees follow the share sold: selling 30 of 100 units with 10 in fees allocates 3.
        var allocatedFees = GetOperationCosts(transaction) * (soldQuantity / transaction.Quantity);
        var exchangeRate = transaction.ExchangeRate > 0
            ? transaction.ExchangeRate
            : 1;

        return (grossValue - allocatedFees) * exchangeRate;
    }
}
