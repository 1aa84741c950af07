/*
 * Checks corporate action data in two forms. IsValid answers with a bool. Validate throws
 * ArgumentException naming the action, with a message for the first failed rule. Both use the
 * small rule helpers, but their rule sets differ. IsValid checks every purchase, sale and
 * subscription amount for sign. Validate adds the capital-return rule, the consistency of the
 * rights counters, and the subscription rule for rights actions.
 */
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;

namespace CYSAREN.Domain.Services;

public static class CorporateActionValidationService
{
    public static bool IsValid(CorporateAction action)
    {
        if (action == null)
        {
            return false;
        }

        if (action.Asset == null)
        {
            return false;
        }

        // The default DateTime counts as a missing date.
        if (action.Date == default)
        {
            return false;
        }

        if (action.Ratio <= 0m)
        {
            return false;
        }

        if (!IsValidFraction(action.FractionalQuantity))
        {
            return false;
        }

        if (action.SettlementPrice < 0m)
        {
            return false;
        }

        if (action.CostBasisReduction < 0m)
        {
            return false;
        }

        if (action.RightsAssigned < 0m ||
            action.RightsPurchased < 0m ||
            action.RightsSold < 0m ||
            action.RightsExercised < 0m ||
            action.RightsExpired < 0m)
        {
            return false;
        }

        if (action.RightsPurchasePrice < 0m ||
            action.RightsPurchaseAmount < 0m ||
            action.RightsPurchaseCommission < 0m ||
            action.RightsPurchaseTaxes < 0m)
        {
            return false;
        }

        if (action.RightsSaleAmount < 0m ||
            action.RightsCommission < 0m ||
            action.RightsTaxes < 0m)
        {
            return false;
        }

        if (action.NewShares < 0m ||
            action.SubscriptionPrice < 0m ||
            action.SubscriptionAmount < 0m)
        {
            return false;
        }

        return true;
    }

    public static bool IsValidRatio(decimal ratio)
    {
        return ratio > 0m;
    }

    public static bool IsValidQuantity(decimal quantity)
    {
        return quantity >= 0m;
    }

    public static bool IsValidPrice(decimal price)
    {
        return price >= 0m;
    }

    public static bool IsValidFraction(decimal fractionalQuantity)
    {
        // The fraction must lie in [0, 1): 0.5 passes and 1 fails.
        return fractionalQuantity >= 0m && fractionalQuantity < 1m;
    }

    public static bool IsValidSettlement(
        decimal fractionalQuantity,
        decimal settlementPrice)
    {
        return IsValidFraction(fractionalQuantity) && IsValidPrice(settlementPrice);
    }

    public static bool IsValidRights(CorporateAction action)
    {
        // Unlike IsValid, a null action throws here rather than returning false.
        ArgumentNullException.ThrowIfNull(action);

        if (action.RightsAssigned < 0m ||
            action.RightsPurchased < 0m ||
            action.RightsSold < 0m ||
            action.RightsExercised < 0m ||
            action.RightsExpired < 0m)
        {
            return false;
        }

        // Neither sold, exercised nor expired rights may exceed the rights obtained by assignment
        // and purchase.
        if (action.RightsSold >
            (action.RightsAssigned + action.RightsPurchased))
        {
            return false;
        }

        if (action.RightsExercised >
            (action.RightsAssigned + action.RightsPurchased))
        {
            return false;
        }

        if (action.RightsExpired >
            (action.RightsAssigned + action.RightsPurchased))
        {
            return false;
        }

        // The counters are checked together too. With 5 assigned and 3 purchased, selling 4,
        // exercising 3 and expiring 2 uses 9 of 8 and fails, though each count alone fits.
        if (action.RightsSold + action.RightsExercised + action.RightsExpired >
            (action.RightsAssigned + action.RightsPurchased))
        {
            return false;
        }

        return true;
    }

    public static bool IsValidSubscription(CorporateAction action)
    {
        ArgumentNullException.ThrowIfNull(action);

        if (action.NewShares < 0m)
        {
            return false;
        }

        if (action.SubscriptionPrice < 0m)
        {
            return false;
        }

        if (action.SubscriptionAmount < 0m)
        {
            return false;
        }

        // Even with all amounts non-negative, only the two rights-carrying types pass.
        if (action.Type != CorporateActionType.SubscriptionRights &&
            action.Type != CorporateActionType.CapitalIncrease)
        {
            return false;
        }

        return true;
    }

    public static void Validate(CorporateAction action)
    {
        ArgumentNullException.ThrowIfNull(action);

        if (action.Asset == null)
        {
            throw new ArgumentException(
                "La acción corporativa debe tener un activo asociado.",
                nameof(action));
        }

        if (action.Date == default)
        {
            throw new ArgumentException(
                "La acción corporativa debe tener una fecha válida.",
                nameof(action));
        }

        if (!IsValidRatio(action.Ratio))
        {
            throw new ArgumentException(
                "El ratio debe ser mayor que cero.",
                nameof(action));
        }

        if (!IsValidFraction(action.FractionalQuantity))
        {
            throw new ArgumentException(
                "La cantidad fraccionaria debe estar entre 0 y 1.",
                nameof(action));
        }

        if (!IsValidPrice(action.SettlementPrice))
        {
            throw new ArgumentException(
                "El precio de liquidación no puede ser negativo.",
                nameof(action));
        }

        if (action.CostBasisReduction < 0m)
        {
            throw new ArgumentException(
                "El reparto de coste no puede ser negativo.",
                nameof(action));
        }

        // Other types may have a zero amount, but ReturnOfCapital needs an amount above zero. A
        // negative amount fails for any type.
        if (action.CapitalReturnAmount < 0m ||
            (action.Type == CorporateActionType.ReturnOfCapital &&
             action.CapitalReturnAmount <= 0m))
        {
            throw new ArgumentException(
                "El importe devuelto debe ser mayor que cero.",
                nameof(action));
        }

        if (!IsValidRights(action))
        {
            throw new ArgumentException(
                "Los datos de derechos no son válidos.",
                nameof(action));
        }

        // Applies only when HasRights is true and the type is SubscriptionRights. For that type,
        // IsValidSubscription fails only on a negative share count, price or amount.
        if (action.HasRights && !IsValidSubscription(action) &&
            action.Type == CorporateActionType.SubscriptionRights)
        {
            throw new ArgumentException(
                "Los datos de suscripción no son válidos.",
                nameof(action));
        }
    }
}
