/*
 * Computes a position's held quantity, average unit cost and realized profit under the
 * average-cost method by replaying one asset's transactions. Each public method calls Run again
 * from an empty State, so no result is kept between calls. Run reads transactions from
 * GetOperations in date order, with same-day buys before sells. It passes each buy or sell to
 * ProcessBuy or ProcessSell, which take amounts from CostCalculator and update the running
 * quantity, total cost and realized profit. A negative quantity is a short position, and its
 * TotalCost holds the negative of the sale proceeds still open.
 */
using CYSAREN.Core.Interfaces;
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;

namespace CYSAREN.Core.CostBasis;

public sealed class AverageCostEngine : ICostBasisEngine
{
    public decimal GetAverageCost(Portfolio portfolio, Asset asset)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        ArgumentNullException.ThrowIfNull(asset);

        var state = Run(portfolio, asset);

        // An empty or fully closed position yields 0 rather than dividing by zero; for a short,
        // TotalCost and Quantity are both negative, so the average comes out positive.
        return state.Quantity == 0
            ? 0
            : state.TotalCost / state.Quantity;
    }

    public decimal GetCurrentQuantity(Portfolio portfolio, Asset asset)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        ArgumentNullException.ThrowIfNull(asset);

        return Run(portfolio, asset).Quantity;
    }

    public decimal GetRealizedProfit(Portfolio portfolio, Asset asset)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        ArgumentNullException.ThrowIfNull(asset);

        return Run(portfolio, asset).RealizedProfit;
    }

    private static State Run(Portfolio portfolio, Asset asset)
    {
        var state = new State();

        foreach (var t in GetOperations(portfolio, asset))
        {
            // Zero or negative quantities are skipped, and types other than Buy and Sell match no
            // case and leave the state unchanged.
            if (t.Quantity <= 0)
            {
                continue;
            }

            switch (t.Type)
            {
                case TransactionType.Buy:
                    ProcessBuy(state, t);
                    break;

                case TransactionType.Sell:
                    ProcessSell(state, t);
                    break;
            }
        }

        return state;
    }

    private static void ProcessBuy(State state, Transaction transaction)
    {
        var quantity = transaction.Quantity;
        var total = CostCalculator.GetPortfolioCost(transaction);
        // Unit cost includes all fees and the exchange rate: 10 shares at 5 with 2 in fees at rate
        // 1 give a total of 52 and a unit cost of 5.2.
        var unitCost = quantity == 0 ? 0 : total / quantity;

        // Cover short first
        if (state.Quantity < 0)
        {
            // Example: a short of 10 opened for net proceeds of 100 leaves Quantity -10 and
            // TotalCost -100, so avgShortCost is 10.
            var avgShortCost = state.TotalCost / state.Quantity; // negative/negative = positive
            var coveredQuantity = Math.Min(quantity, -state.Quantity);

            // Covering below the short's average is a gain: covering 4 at 8 against an average of
            // 10 adds 4 * 2 = 8.
            state.RealizedProfit += coveredQuantity * (avgShortCost - unitCost);

            state.Quantity += coveredQuantity;
            // Adding back the covered share of the negative cost keeps the average of the
            // remaining short unchanged.
            state.TotalCost += coveredQuantity * avgShortCost;

            quantity -= coveredQuantity;

            if (state.Quantity == 0)
            {
                // Clears any remainder left by the decimal division, so a later long starts from
                // zero cost.
                state.TotalCost = 0;
            }
        }

        // Whatever the short did not absorb opens or adds to a long at this buy's unit cost.
        if (quantity > 0)
        {
            state.Quantity += quantity;
            state.TotalCost += quantity * unitCost;
        }
    }

    private static void ProcessSell(State state, Transaction transaction)
    {
        var quantity = transaction.Quantity;

        if (state.Quantity > 0)
        {
            // Shares leave at the current average, so the average of what remains does not change.
            var avg = state.TotalCost / state.Quantity;
            var soldQuantity = Math.Min(quantity, state.Quantity);
            // Fees are allocated pro rata to the part sold from the long, so a sell that also
            // opens a short splits its fees between the two parts.
            var saleValue = CostCalculator.GetPortfolioSaleValue(transaction, soldQuantity);
            var soldCost = avg * soldQuantity;

            state.RealizedProfit += saleValue - soldCost;

            state.Quantity -= soldQuantity;
            state.TotalCost -= soldCost;

            quantity -= soldQuantity;

            if (state.Quantity == 0)
            {
                state.TotalCost = 0;
            }
        }

        if (quantity > 0)
        {
            // The excess opens or extends a short: selling 5 beyond the long for net 50 moves
            // Quantity down by 5 and TotalCost down by 50.
            var proceeds = CostCalculator.GetPortfolioSaleValue(transaction, quantity);

            state.Quantity -= quantity;
            state.TotalCost -= proceeds;
        }
    }

    private static IEnumerable<Transaction> GetOperations(
        Portfolio portfolio,
        Asset asset)
    {
        // Same-day buys sort before sells, so a buy and sell on one day do not pass through a
        // short; Id then fixes the order of remaining ties.
        return portfolio.Transactions
            .Where(t => t.Asset != null && t.Asset.Id == asset.Id)
            .OrderBy(t => t.Date)
            .ThenBy(t => t.Type == TransactionType.Sell ? 1 : 0) // Same-day buys before sells
            .ThenBy(t => t.Id);
    }

    /// <summary>
    /// Mutable accumulator that ProcessBuy and ProcessSell update in turn during a single Run.
    /// </summary>
    private sealed class State
    {
        public decimal Quantity;
        public decimal TotalCost;
        public decimal RealizedProfit;
    }
}
