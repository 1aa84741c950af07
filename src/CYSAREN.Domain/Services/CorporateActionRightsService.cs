/*
 * Records rights operations on a portfolio. Each changing method first updates the action's
 * counters through RightsService, which throws on bad input or too few rights before the portfolio
 * is touched. It then adds the action to the portfolio and records a snapshot at the action date
 * with 0. Exercising rights also records a Buy transaction for the new shares. The getters read
 * totals off the action.
 */
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;

namespace CYSAREN.Domain.Services;

public sealed class CorporateActionRightsService
{
    public void AssignRights(
        Portfolio portfolio,
        CorporateAction action,
        decimal quantity)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        ArgumentNullException.ThrowIfNull(action);

        RightsService.AssignRights(
            action,
            quantity);

        // This runs after every operation, so an action used for several operations is passed to
        // AddCorporateAction each time.
        portfolio.AddCorporateAction(action);

        portfolio.RecordSnapshot(
            action.Date,
            0m);
    }

    public void PurchaseRights(
        Portfolio portfolio,
        CorporateAction action,
        decimal quantity,
        decimal price,
        decimal commission = 0m,
        decimal taxes = 0m)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        ArgumentNullException.ThrowIfNull(action);

        RightsService.PurchaseRights(
            action,
            quantity,
            price,
            commission,
            taxes);

        portfolio.AddCorporateAction(action);

        portfolio.RecordSnapshot(
            action.Date,
            0m);
    }

    public void SellRights(
        Portfolio portfolio,
        CorporateAction action,
        decimal quantity,
        decimal price,
        decimal commission = 0m,
        decimal taxes = 0m)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        ArgumentNullException.ThrowIfNull(action);

        RightsService.SellRights(
            action,
            quantity,
            price,
            commission,
            taxes);

        portfolio.AddCorporateAction(action);

        portfolio.RecordSnapshot(
            action.Date,
            0m);
    }

    public void ExerciseRights(
        Portfolio portfolio,
        CorporateAction action,
        decimal rightsQuantity,
        decimal newShares,
        decimal subscriptionPrice,
        decimal exchangeRate = 1)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        ArgumentNullException.ThrowIfNull(action);

        // exchangeRate is not passed here; it only reaches the transaction below.
        RightsService.ExerciseRights(
            action,
            rightsQuantity,
            newShares,
            subscriptionPrice);

        // The Buy is priced at the subscription price in the asset's currency. No transaction is
        // recorded when the action has no asset.
        if (action.Asset != null)
        {
            portfolio.Transactions.Add(
                new Transaction
                {
                    Asset = action.Asset,
                    Type = TransactionType.Buy,
                    Date = action.Date,
                    Quantity = newShares,
                    Price = subscriptionPrice,
                    Currency = action.Asset.Currency,
                    PortfolioCurrency = portfolio.BaseCurrency,
                    ExchangeRate = exchangeRate
                });
        }

        portfolio.AddCorporateAction(action);

        portfolio.RecordSnapshot(
            action.Date,
            0m);
    }

    public void ExpireRights(
        Portfolio portfolio,
        CorporateAction action,
        decimal quantity)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        ArgumentNullException.ThrowIfNull(action);

        RightsService.ExpireRights(
            action,
            quantity);

        portfolio.AddCorporateAction(action);

        portfolio.RecordSnapshot(
            action.Date,
            0m);
    }

    public decimal GetAvailableRights(
        CorporateAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Throws InvalidOperationException for action types other than SubscriptionRights or
        // CapitalIncrease.
        return RightsService.GetAvailableRights(action);
    }

    public decimal GetNetRightsSale(
        CorporateAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Unlike GetAvailableRights, these property reads do not check the action type.
        return action.NetRightsSale;
    }

    public decimal GetRightsPurchaseCost(
        CorporateAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        return action.TotalRightsPurchaseCost;
    }

    public decimal GetNetCorporateActionCash(
        CorporateAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        return action.NetCorporateActionCash;
    }

    public bool HasAvailableRights(
        CorporateAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        return RightsService.GetAvailableRights(action) > 0m;
    }

    public bool CanExerciseRights(
        CorporateAction action,
        decimal rightsQuantity)
    {
        ArgumentNullException.ThrowIfNull(action);

        // Zero or negative quantities give false without reading the counters.
        if (rightsQuantity <= 0m)
        {
            return false;
        }

        // With 10 assigned and 4 sold, 6 are available, so 6 gives true and 7 gives false.
        return rightsQuantity <= RightsService.GetAvailableRights(action);
    }
}
