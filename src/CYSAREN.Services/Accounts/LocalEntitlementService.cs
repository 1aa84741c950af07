using CYSAREN.Services.Membership;

namespace CYSAREN.Services.Accounts;

/// <summary>
/// <see cref="IEntitlementService"/> local: el plan y los contadores mensuales de
/// <see cref="UsageQuotaService.Instance"/>.
/// </summary>
public sealed class LocalEntitlementService : IEntitlementService
{
    /// <summary>
    /// Read on every access, so all values reflect the shared quota instance at that moment.
    /// </summary>
    private static UsageQuotaService Quota => UsageQuotaService.Instance;

    public MembershipPlan CurrentPlan => Quota.CurrentPlan;
    public PlanLimits CurrentLimits => Quota.CurrentLimits;
    public int AssetAnalysesUsed => Quota.AssetAnalysesUsed;
    public int PortfolioAnalysesUsed => Quota.PortfolioAnalysesUsed;
    public int NewsAnalysesUsed => Quota.NewsAnalysesUsed;
    public int UpcomingDividendsUsed => Quota.UpcomingDividendsUsed;
    public int RechargeCreditsBalance => Quota.RechargeCreditsBalance;

    /// <summary>Los contadores locales se reinician el día 1 de cada mes: ahí acaba el periodo.</summary>
    public DateTime? UsagePeriodEnd => new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddMonths(1);

    /// <summary>Sin suscripción local: nunca anual.</summary>
    public bool IsAnnualBilling => false;

    /// <summary>
    /// Checks, registrations and Ensure calls all go straight to the quota service. This class adds
    /// no rules of its own.
    /// </summary>
    public bool CanRunAssetAnalysis() => Quota.CanRunAssetAnalysis();
    public bool CanRunPortfolioAnalysis() => Quota.CanRunPortfolioAnalysis();
    public bool CanRunNewsAnalysis() => Quota.CanRunNewsAnalysis();
    public bool CanRunUpcomingDividendsAnalysis() => Quota.CanRunUpcomingDividendsAnalysis();
    public void RegisterAssetAnalysis() => Quota.RegisterAssetAnalysis();
    public void RegisterPortfolioAnalysis() => Quota.RegisterPortfolioAnalysis();
    public void RegisterNewsAnalysis() => Quota.RegisterNewsAnalysis();
    public void RegisterUpcomingDividendsAnalysis() => Quota.RegisterUpcomingDividendsAnalysis();
    public void EnsureAssetQuota() => Quota.EnsureAssetQuota();
    public void EnsurePortfolioQuota() => Quota.EnsurePortfolioQuota();
    public void EnsureNewsQuota() => Quota.EnsureNewsQuota();
    public void EnsureUpcomingDividendsQuota() => Quota.EnsureUpcomingDividendsQuota();

    // Como RemoteEntitlementService: el plan solo cambia con una compra, nunca desde aquí.
    public Task SetPlanAsync(MembershipPlan plan)
        => Task.CompletedTask;
}
