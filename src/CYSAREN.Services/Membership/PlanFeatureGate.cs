/*
 * Answers which features each membership plan unlocks and how many portfolios it allows. Each
 * answer depends only on the plan and, for some features, a recharge credit balance. Once that
 * balance is positive, the Premium-level analysis tools open for any plan, Free included. The
 * constants hold the Spanish user-facing text for these gates.
 */
namespace CYSAREN.Services.Membership;

/// <summary>Control de funciones por plan (MONETIZATION_PLAN.md §3.3).</summary>
public static class PlanFeatureGate
{
    public const string PremiumOnlyMessage = "Disponible solo en el plan Premium.";
    public const string LiteOrPremiumMessage = "Disponible en los planes Lite y Premium.";
    public const string OnePortfolioFreeMessage = "El plan Free incluye 1 cartera. Sube a Lite o Premium para tener más de una.";
    public const string FiveLitePremiumPortfoliosMessage = "Este plan incluye hasta 5 carteras.";

    /// <summary>Con saldo de bonos CYSAREN Web equivalen a Premium para momentum, backtesting, rebalanceo y alertas.</summary>
    public static bool HasMomentum(MembershipPlan plan, int rechargeCreditsBalance = 0)
        => plan == MembershipPlan.Premium || rechargeCreditsBalance > 0;

    /// <summary>
    /// Same rule as momentum: Premium, or any plan with a balance above zero. A zero or negative
    /// balance keeps Free and Lite out.
    /// </summary>
    public static bool HasBacktesting(MembershipPlan plan, int rechargeCreditsBalance = 0)
        => plan == MembershipPlan.Premium || rechargeCreditsBalance > 0;

    public static bool HasRebalancing(MembershipPlan plan, int rechargeCreditsBalance = 0)
        => plan == MembershipPlan.Premium || rechargeCreditsBalance > 0;

    public static bool HasAlerts(MembershipPlan plan, int rechargeCreditsBalance = 0)
        => plan == MembershipPlan.Premium || rechargeCreditsBalance > 0;

    /// <summary>
    /// Premium only. It takes no credit balance, so credits never unlock it.
    /// </summary>
    public static bool HasFullTaxReport(MembershipPlan plan)
        => plan == MembershipPlan.Premium;

    public static bool HasAiPdfImport(MembershipPlan plan, int rechargeCreditsBalance = 0)
        => plan != MembershipPlan.Free;

    /// <summary>
    /// Open to Lite and Premium, and to Free only while the credit balance is positive. For
    /// example, Free with 0 credits gets false and Free with 3 gets true.
    /// </summary>
    public static bool HasUpcomingDividendsMenu(MembershipPlan plan, int rechargeCreditsBalance = 0)
        => (plan != MembershipPlan.Free) || rechargeCreditsBalance > 0;

    /// <summary>Nº máximo de carteras para un plan (MONETIZATION_PLAN.md §3.3).</summary>
    public static int? MaxPortfolios(MembershipPlan plan) => plan switch
    {
        MembershipPlan.Free => 1,
        _ => 5
    };

    /// <summary>
    /// Matches MaxPortfolios: the one-portfolio text for Free and the five-portfolio text for every
    /// other plan.
    /// </summary>
    public static string PortfolioLimitMessage(MembershipPlan plan) =>
        plan == MembershipPlan.Free ? OnePortfolioFreeMessage : FiveLitePremiumPortfoliosMessage;
}
