/*
 * Keeps the rights ledger on a corporate action. Five counters hold rights assigned, purchased,
 * sold, exercised and expired, and availability is derived from them. Every operation first
 * requires a SubscriptionRights or CapitalIncrease action and checks its arguments. Sale, exercise
 * and expiry also check availability, so a throw leaves the counters unchanged. Amounts add up
 * across calls, while each unit price holds only its last value.
 */
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;

namespace CYSAREN.Domain.Services;

public static class RightsService
{
    /// <summary>
    /// Shared gate for every public method. The rights counters only mean something on these two
    /// types.
    /// </summary>
    private static void ValidateRightsAction(CorporateAction action)
    {
        ArgumentNullException.ThrowIfNull(action);

        if (action.Type != CorporateActionType.SubscriptionRights &&
            action.Type != CorporateActionType.CapitalIncrease)
        {
            throw new InvalidOperationException(
                "La acción corporativa no admite derechos de suscripción.");
        }
    }

    public static decimal GetAvailableRights(CorporateAction action)
    {
        ValidateRightsAction(action);

        var remaining =
            action.RightsAssigned +
            action.RightsPurchased -
            action.RightsSold -
            action.RightsExercised -
            action.RightsExpired;

        // Availability is assigned plus purchased minus sold, exercised and expired. It is clamped
        // at zero, so counters set directly to give -2 report 0.
        return Math.Max(0m, remaining);
    }

    public static void AssignRights(
        CorporateAction action,
        decimal quantity)
    {
        ValidateRightsAction(action);

        // There is no upper limit; each call adds to the assigned count.
        if (quantity <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(quantity),
                "La cantidad de derechos debe ser mayor que cero.");
        }

        action.RightsAssigned += quantity;
    }

    public static void PurchaseRights(
        CorporateAction action,
        decimal quantity,
        decimal price,
        decimal commission = 0m,
        decimal taxes = 0m)
    {
        ValidateRightsAction(action);

        if (quantity <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(quantity),
                "La cantidad de derechos debe ser mayor que cero.");
        }

        if (price < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(price),
                "El precio del derecho no puede ser negativo.");
        }

        if (commission < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(commission),
                "La comisión no puede ser negativa.");
        }

        if (taxes < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(taxes),
                "Los impuestos no pueden ser negativos.");
        }

        // A purchase adds rights rather than using them, so no availability check is needed.
        action.RightsPurchased += quantity;
        // The unit price is overwritten while the amount adds up. Buying 10 at 2 and then 5 at 3
        // leaves the price at 3 and the amount at 35.
        action.RightsPurchasePrice = price;
        action.RightsPurchaseAmount += quantity * price;
        action.RightsPurchaseCommission += commission;
        action.RightsPurchaseTaxes += taxes;
    }

    public static void SellRights(
        CorporateAction action,
        decimal quantity,
        decimal price,
        decimal commission = 0m,
        decimal taxes = 0m)
    {
        ValidateRightsAction(action);

        if (quantity <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(quantity),
                "La cantidad de derechos debe ser mayor que cero.");
        }

        if (price < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(price),
                "El precio del derecho no puede ser negativo.");
        }

        if (commission < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(commission),
                "La comisión no puede ser negativa.");
        }

        if (taxes < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(taxes),
                "Los impuestos no pueden ser negativos.");
        }

        // Availability is read after the argument checks and before any counter changes.
        var availableRights = GetAvailableRights(action);

        if (quantity > availableRights)
        {
            throw new InvalidOperationException(
                "No hay suficientes derechos disponibles para realizar la venta.");
        }

        action.RightsSold += quantity;
        // The sale amount is gross; commission and taxes add up in separate fields.
        action.RightsSaleAmount += quantity * price;
        action.RightsCommission += commission;
        action.RightsTaxes += taxes;
    }

    public static void ExerciseRights(
        CorporateAction action,
        decimal rightsQuantity,
        decimal newShares,
        decimal subscriptionPrice)
    {
        ValidateRightsAction(action);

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
                "La cantidad de acciones nuevas debe ser mayor que cero.");
        }

        if (subscriptionPrice < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(subscriptionPrice),
                "El precio de suscripción no puede ser negativo.");
        }

        var availableRights = GetAvailableRights(action);

        // With 8 rights available, exercising 9 throws and exercising 8 leaves none.
        if (rightsQuantity > availableRights)
        {
            throw new InvalidOperationException(
                "No hay suficientes derechos disponibles para realizar la suscripción.");
        }

        action.RightsExercised += rightsQuantity;
        // The share count comes from the caller; no ratio links it to rightsQuantity here.
        action.NewShares += newShares;
        action.SubscriptionPrice = subscriptionPrice;
        // Each call adds its own shares times its own price. For example, 4 shares at 5 add 20,
        // while SubscriptionPrice keeps only the last price.
        action.SubscriptionAmount += newShares * subscriptionPrice;
    }

    public static void ExpireRights(
        CorporateAction action,
        decimal quantity)
    {
        ValidateRightsAction(action);

        if (quantity <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(quantity),
                "La cantidad de derechos debe ser mayor que cero.");
        }

        var availableRights = GetAvailableRights(action);

        if (quantity > availableRights)
        {
            throw new InvalidOperationException(
                "No hay suficientes derechos disponibles para caducar.");
        }

        // Expired rights count against availability in the same way as sold and exercised ones.
        action.RightsExpired += quantity;
    }
}
