/*
 * Declares the plan and usage-quota contract: the current plan and its limits, usage counters for
 * four analysis kinds, recharge credit balance and billing flags, and a check, register and ensure
 * method per kind, plus an asynchronous plan change.
 */
using CYSAREN.Services.Membership;

namespace CYSAREN.Services.Accounts;

public interface IEntitlementService
{
    MembershipPlan CurrentPlan { get; }

    PlanLimits CurrentLimits { get; }

    int AssetAnalysesUsed { get; }

    int PortfolioAnalysesUsed { get; }

    int NewsAnalysesUsed { get; }

    int UpcomingDividendsUsed { get; }

    int RechargeCreditsBalance { get; }

    /// <summary>
    /// Nullable, so a usage period end can be absent.
    /// </summary>
    DateTime? UsagePeriodEnd { get; }

    bool IsAnnualBilling { get; }

    bool CanRunAssetAnalysis();

    bool CanRunPortfolioAnalysis();

    bool CanRunNewsAnalysis();

    bool CanRunUpcomingDividendsAnalysis();

    void RegisterAssetAnalysis();

    void RegisterPortfolioAnalysis();

    void RegisterNewsAnalysis();

    void RegisterUpcomingDividendsAnalysis();

    void EnsureAssetQuota();

    void EnsurePortfolioQuota();

    void EnsureNewsQuota();

    void EnsureUpcomingDividendsQuota();

    Task SetPlanAsync(MembershipPlan plan);
}
