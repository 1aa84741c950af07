/*
 * Entry point for subscription-rights corporate actions. Create builds the action with the rights
 * type and ratio 1, and the other methods null-check and forward to one shared
 * CorporateActionRightsService. That service changes the rights counters through RightsService,
 * then adds the action to the portfolio and records a snapshot. The action must be of type
 * SubscriptionRights or CapitalIncrease, or every forwarded rights call throws
 * InvalidOperationException. Actions from Create already meet that rule.
 */
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;

namespace CYSAREN.Domain.Services;

public sealed class CapitalIncreaseService
{
    /// <summary>
    /// CorporateActionRightsService has no fields, so one static instance shared by all callers
    /// carries no state between calls.
    /// </summary>
    private static readonly CorporateActionRightsService _rightsService = new();

    public CorporateAction Create(
        Asset asset,
        DateTime date,
        decimal rightsAssigned,
        decimal subscriptionPrice)
    {
        ArgumentNullException.ThrowIfNull(asset);

        if (rightsAssigned < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(rightsAssigned),
                "Los derechos asignados no pueden ser negativos.");
        }

        if (subscriptionPrice < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(subscriptionPrice),
                "El precio de suscripción no puede ser negativo.");
        }

        // A ratio of 1 passes the ratio checks in CorporateActionCalculator and
        // CorporateActionValidationService and leaves share counts unchanged. The action is
        // returned without being added to any portfolio; one of the methods below does that. A
        // later AssignRights adds to this RightsAssigned rather than replacing it.
        return new CorporateAction
        {
            Asset = asset,
            Date = date,
            Type = CorporateActionType.SubscriptionRights,
            Ratio = 1m,
            RightsAssigned = rightsAssigned,
            SubscriptionPrice = subscriptionPrice
        };
    }

    public void AssignRights(
        Portfolio portfolio,
        CorporateAction action,
        decimal quantity)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        ArgumentNullException.ThrowIfNull(action);

        // The forwarded call requires a quantity above zero and adds the action to the portfolio
        // on every call.
        _rightsService.AssignRights(portfolio, action, quantity);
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

        // Purchases raise the rights available. Commission and taxes are stored apart from the
        // gross amount.
        _rightsService.PurchaseRights(
            portfolio,
            action,
            quantity,
            price,
            commission,
            taxes);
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

        // Selling more than the rights available throws InvalidOperationException before the
        // action or portfolio changes.
        _rightsService.SellRights(
            portfolio,
            action,
            quantity,
            price,
            commission,
            taxes);
    }

    public void ExerciseRights(
        Portfolio portfolio,
        CorporateAction action,
        decimal rightsQuantity,
        decimal newShares,
        decimal subscriptionPrice,
        decimal exchangeRate = 1m)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        ArgumentNullException.ThrowIfNull(action);

        // These checks come before the forwarded call, which repeats them. exchangeRate is not
        // checked here; it is used only for the Buy transaction recorded for the new shares.
        if (rightsQuantity <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(rightsQuantity),
                "La cantidad de derechos debe ser mayor que cero.");
        }

        if (newShares <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(newShares),
                "Las acciones nuevas deben ser mayores que cero.");
        }

        if (subscriptionPrice < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(subscriptionPrice),
                "El precio de suscripción no puede ser negativo.");
        }

        _rightsService.ExerciseRights(
            portfolio,
            action,
            rightsQuantity,
            newShares,
            subscriptionPrice,
            exchangeRate);
    }

    public void ExpireRights(
        Portfolio portfolio,
        CorporateAction action,
        decimal quantity)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        ArgumentNullException.ThrowIfNull(action);

        // Expiring more than the rights available throws before anything changes.
        _rightsService.ExpireRights(portfolio, action, quantity);
    }

    public decimal GetAvailableRights(CorporateAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Throws InvalidOperationException when the action type does not allow rights.
        return _rightsService.GetAvailableRights(action);
    }

    public bool HasAvailableRights(CorporateAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        return _rightsService.HasAvailableRights(action);
    }

    public bool CanExerciseRights(CorporateAction action, decimal rightsQuantity)
    {
        ArgumentNullException.ThrowIfNull(action);
        return _rightsService.CanExerciseRights(action, rightsQuantity);
    }

    /// <summary>
    /// Reads the property directly with no type check, so it returns a value for any action type.
    /// </summary>
    public decimal GetNewShares(CorporateAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        return action.NewShares;
    }

    public decimal GetSubscriptionAmount(CorporateAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        return action.SubscriptionAmount;
    }

    public decimal GetNetRightsSale(CorporateAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        return _rightsService.GetNetRightsSale(action);
    }

    public decimal GetRightsPurchaseCost(CorporateAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        return _rightsService.GetRightsPurchaseCost(action);
    }

    /// <summary>
    /// Returns the same value as GetNetCorporateActionCash below.
    /// </summary>
    public decimal GetNetCashFlow(CorporateAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        return _rightsService.GetNetCorporateActionCash(action);
    }

    public decimal GetNetCorporateActionCash(CorporateAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        return _rightsService.GetNetCorporateActionCash(action);
    }
}
