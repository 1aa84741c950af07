/*
 * Alert rule kinds: price above, price below, or daily percentage change.
 */
namespace CYSAREN.Services.Alerts;

public enum AlertRuleType
{
    PriceAbove,
    PriceBelow,
    DailyChangePct
}
