/*
 * Refreshes the market price of each position in a portfolio and then records today's snapshot, or
 * updates it if one exists. Before the snapshot is written, realized profit is rebuilt from the
 * whole transaction history. It uses the average-cost method per asset, and corporate actions are
 * applied in date order between trades. UpdateTodayAsync is the only entry point: prices are
 * fetched first, so the snapshot uses any quotes that succeeded.
 */
using CYSAREN.Core.CostBasis;
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;
using CYSAREN.Services.MarketData;

namespace CYSAREN.Services.PortfolioServices;

public sealed class PortfolioHistoryService
{
    public async Task UpdateTodayAsync(Portfolio portfolio)
    {
        ArgumentNullException.ThrowIfNull(portfolio);

        // Prices are fetched only when there are positions, but a snapshot is recorded either way,
        // so an empty portfolio still gets an entry for today.
        if (portfolio.Positions.Count > 0)
        {
            await UpdatePricesAsync(portfolio);
        }

        RecordTodaySnapshot(portfolio);
    }

    private static async Task UpdatePricesAsync(Portfolio portfolio)
    {
        foreach (PortfolioPosition position in portfolio.Positions)
        {
            Asset? asset = position.Asset;

            // A position with no asset or no ticker is skipped and keeps its previous price.
            if (asset == null ||
                string.IsNullOrWhiteSpace(asset.Ticker))
            {
                continue;
            }

            MarketQuote quote =
                await MarketDataService.Instance.GetQuoteAsync(
                    asset.Ticker,
                    false);

            // A failed quote, or one with no last price, leaves the asset and position unchanged,
            // so the snapshot falls back to the last known price.
            if (quote == null || !quote.Success)
            {
                continue;
            }

            if (!quote.LastPrice.HasValue)
            {
                continue;
            }

            decimal currentPrice = quote.LastPrice.Value;

            // The asset and the position are both updated, so the asset's price and the position's
            // CurrentPrice stay in step.
            asset.LastPrice = currentPrice;
            asset.LastUpdate = DateTime.Now;

            position.CurrentPrice = currentPrice;

            // The currency is overwritten only when the quote supplies one.
            if (!string.IsNullOrWhiteSpace(quote.Currency))
            {
                asset.Currency = quote.Currency;
            }
        }
    }

    private static void RecordTodaySnapshot(Portfolio portfolio)
    {
        DateTime today = DateTime.Today;

        decimal realizedProfit =
            CalculateRealizedProfit(portfolio);

        // Matching is by calendar day, so repeated calls on the same day update a single snapshot
        // instead of adding new ones. Only the first match is touched.
        PortfolioSnapshot? snapshot =
            portfolio.History.FirstOrDefault(
                x => x.Date.Date == today);

        if (snapshot == null)
        {
            portfolio.RecordSnapshot(today, realizedProfit);
            return;
        }

        snapshot.TotalCost = portfolio.TotalCost;
        snapshot.MarketValue = portfolio.MarketValue;

        snapshot.Profit = portfolio.Profit;
        snapshot.RealizedProfit = realizedProfit;
        // Total profit is the portfolio's unrealized profit plus the realized profit rebuilt
        // above.
        snapshot.TotalProfit =
            snapshot.Profit + realizedProfit;

        snapshot.Dividends = portfolio.Dividends;

        snapshot.ReturnPct = portfolio.ReturnPct;
    }

    private static decimal CalculateRealizedProfit(
        Portfolio portfolio)
    {
        decimal realizedProfit = 0m;

        // Transactions without an asset are left out of realized profit entirely. The rest are
        // grouped by asset Id, and each group is replayed separately with its own running quantity
        // and cost.
        var transactionsByAsset =
            portfolio.Transactions
                .Where(t => t.Asset != null)
                .GroupBy(t => t.Asset!.Id);

        foreach (var group in transactionsByAsset)
        {
            decimal quantityInPosition = 0m;
            decimal costInPosition = 0m;

            // Cada operación corporativa (split, contrasplit...) ajusta los títulos antes de las
            // operaciones posteriores: una venta tras un split se compara con los títulos de ese momento.
            var actions = portfolio.CorporateActions
                .Where(a => a.Asset?.Id == group.Key)
                .OrderBy(a => a.Date)
                .ToList();
            int nextAction = 0;

            foreach (Transaction item in
                group.OrderBy(t => t.Date))
            {
                // Only actions dated before the transaction's day are applied, and each action is
                // applied once because the index only moves forward. Cost is left unchanged, so
                // only the per-share average moves: if an action turned 10 shares costing 1000
                // into 20, the average would fall from 100 to 50.
                while (nextAction < actions.Count && actions[nextAction].Date.Date < item.Date.Date)
                {
                    quantityInPosition = PortfolioHistoricalReconstructionService.CalculateHistoricalQuantity(
                        quantityInPosition, actions[nextAction++]);
                }

                if (item.Type == TransactionType.Buy)
                {
                    quantityInPosition += item.Quantity;

                    costInPosition +=
                        item.TotalAmountPortfolioCurrency;

                    continue;
                }

                // Transaction types other than Buy and Sell do not affect the running position.
                if (item.Type != TransactionType.Sell)
                {
                    continue;
                }

                // A sell with nothing held is ignored, which also keeps the division by quantity
                // below from dividing by zero.
                if (quantityInPosition <= 0)
                {
                    continue;
                }

                // An oversell is capped at the held quantity. For example, holding 10 shares that
                // cost 1000 and selling 15 gives quantitySold 10, an average of 100 and a cost
                // basis of 1000, and the sale value is taken for those 10 units.
                decimal quantitySold =
                    Math.Min(
                        item.Quantity,
                        quantityInPosition);

                decimal averageCostPerShare =
                    costInPosition / quantityInPosition;

                decimal costBasisOfSale =
                    averageCostPerShare * quantitySold;

                decimal saleValue =
                    CostCalculator
                        .GetPortfolioSaleValue(
                            item,
                            quantitySold);

                realizedProfit +=
                    saleValue - costBasisOfSale;

                quantityInPosition -= quantitySold;
                costInPosition -= costBasisOfSale;

                // The position is reset to zero once it is sold out, so leftover rounding cost
                // cannot carry into a later buy.
                if (quantityInPosition <= 0)
                {
                    quantityInPosition = 0;
                    costInPosition = 0;
                }
            }
        }

        return realizedProfit;
    }
}
