/*
 * Kinds of corporate event a CorporateAction's Type can record.
 */
namespace CYSAREN.Domain.Enums;

public enum CorporateActionType
{
    Split,
    ReverseSplit,
    RatioSplit,
    Merger,
    SpinOff,
    ReturnOfCapital,
    SubscriptionRights,
    CapitalIncrease
}
