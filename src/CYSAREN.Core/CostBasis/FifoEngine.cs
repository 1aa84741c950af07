/*
 * Computes quantity, average cost and realized profit under first-in, first-out by replaying an
 * asset's transactions into a queue of lots. A long lot carries the buy's unit cost including
 * fees. A short lot carries net sale proceeds per unit. ProcessBuy and ProcessSell consume lots
 * from the front while the head is of the opposite kind and enqueue any remainder only once none
 * of that kind is left, so all lots in the queue are of one kind. Every public call rebuilds the
 * queue. GetRealizedProfit sums the profit each step returns, and the other two read the lots left
 * at the end.
 */
using CYSAREN.Core.Interfaces;
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;

namespace CYSAREN.Core.CostBasis;

public sealed class FifoEngine : ICostBasisEngine
{
    public decimal GetAverageCost(Portfolio portfolio, Asset asset)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        ArgumentNullException.ThrowIfNull(asset);

        var lots = BuildLots(portfolio, asset);

        // All lots share one kind, so the sum is the size of the position; for a short, the result
        // below is average proceeds per unit.
        var totalQuantity = lots.Sum(l => l.Quantity);

        if (totalQuantity <= 0)
        {
            return 0m;
        }

        return lots.Sum(l => l.Quantity * l.UnitCost) / totalQuantity;
    }

    public decimal GetCurrentQuantity(Portfolio portfolio, Asset asset)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        ArgumentNullException.ThrowIfNull(asset);

        var lots = BuildLots(portfolio, asset);

        var total = lots.Sum(l => l.Quantity);

        // Since every lot is of the same kind, the head decides the sign, and a short position is
        // returned as negative.
        return lots.Count > 0 && lots.Peek().IsShort
            ? -total
            : total;
    }

    public decimal GetRealizedProfit(Portfolio portfolio, Asset asset)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        ArgumentNullException.ThrowIfNull(asset);

        var lots = new Queue<FifoLot>();
        decimal profit = 0m;

        foreach (var transaction in GetOperations(portfolio, asset))
        {
            profit += Process(lots, transaction);
        }

        return profit;
    }

    private static Queue<FifoLot> BuildLots(
        Portfolio portfolio,
        Asset asset)
    {
        var lots = new Queue<FifoLot>();

        foreach (var transaction in GetOperations(portfolio, asset))
        {
            Process(lots, transaction);
        }

        return lots;
    }

    private static decimal Process(
        Queue<FifoLot> lots,
        Transaction transaction)
    {
        // Zero or negative quantities, and types other than Buy and Sell, change no lots and add
        // no profit.
        if (transaction.Quantity <= 0)
        {
            return 0m;
        }

        return transaction.Type switch
        {
            TransactionType.Buy => ProcessBuy(lots, transaction),

            TransactionType.Sell => ProcessSell(lots, transaction),

            _ => 0m
        };
    }

    private static decimal ProcessBuy(
        Queue<FifoLot> lots,
        Transaction transaction)
    {
        var quantity = transaction.Quantity;
        // Unit cost includes fees and the exchange rate, and it is compared against each short
        // lot's proceeds per unit.
        var buyUnitCost = CostCalculator.GetUnitCost(transaction);
        decimal profit = 0;

        // Cover short lots
        while (quantity > 0 &&
               lots.Count > 0 &&
               lots.Peek().IsShort)
        {
            var lot = lots.Peek();

            var coveredQuantity = Math.Min(lot.Quantity, quantity);

            // Covering below the short's proceeds is a gain: covering 4 at 8 from a lot opened at
            // 10 adds 4 * 2 = 8.
            profit += coveredQuantity * (lot.UnitCost - buyUnitCost);

            lot.Quantity -= coveredQuantity;
            quantity -= coveredQuantity;

            // Only an exhausted lot is removed; a partly covered lot stays at the head for the
            // next buy.
            if (lot.Quantity <= 0)
            {
                lots.Dequeue();
            }
        }

        // Reached with quantity left only when no short lot remains, so the new long lot never
        // sits behind a short.
        if (quantity > 0)
        {
            lots.Enqueue(new FifoLot
            {
                Quantity = quantity,
                UnitCost = buyUnitCost,
                IsShort = false
            });
        }

        return profit;
    }

    private static decimal ProcessSell(
        Queue<FifoLot> lots,
        Transaction transaction)
    {
        var quantity = transaction.Quantity;
        decimal profit = 0;
        decimal soldCost = 0;
        decimal soldQuantity = 0;

        // Consumes long lots oldest first and collects their cost, which is matched against a
        // single net sale value below.
        while (quantity > 0 &&
               lots.Count > 0 &&
               !lots.Peek().IsShort)
        {
            var lot = lots.Peek();

            var consumed = Math.Min(lot.Quantity, quantity);

            soldCost += consumed * lot.UnitCost;
            soldQuantity += consumed;

            lot.Quantity -= consumed;
            quantity -= consumed;

            if (lot.Quantity <= 0)
            {
                lots.Dequeue();
            }
        }

        if (soldQuantity > 0)
        {
            // The sale value is computed once for the total taken from longs. Example: lots of 5
            // at 10 and 5 at 12, with 7 sold for net 105, give a cost of 50 + 24 = 74 and a profit
            // of 31.
            var saleValue = CostCalculator.GetPortfolioSaleValue(transaction, soldQuantity);
            profit += saleValue - soldCost;
        }

        // Excess sold becomes short
        if (quantity > 0)
        {
            // The net proceeds per unit of the uncovered part become the short lot's UnitCost,
            // which later buys are compared against.
            var proceedsPerUnit = CostCalculator.GetPortfolioSaleValue(transaction, quantity) / quantity;

            lots.Enqueue(new FifoLot
            {
                Quantity = quantity,
                UnitCost = proceedsPerUnit,
                IsShort = true
            });
        }

        return profit;
    }

    private static IEnumerable<Transaction> GetOperations(
        Portfolio portfolio,
        Asset asset)
    {
        // Same-day transactions are ordered only by Id here, so a same-day sell with a lower Id
        // than its buy opens a short that the buy then covers.
        return portfolio.Transactions
            .Where(t =>
                t.Asset != null &&
                t.Asset.Id == asset.Id)
            .OrderBy(t => t.Date)
            .ThenBy(t => t.Id);
    }
}
