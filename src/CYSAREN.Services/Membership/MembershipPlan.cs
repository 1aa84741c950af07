/*
 * Membership plan tiers: Free, Lite and Premium.
 */
namespace CYSAREN.Services.Membership;

public enum MembershipPlan
{
    Free,
    Lite,
    Premium
}
