/*
 * Holds one plan's monthly caps per analysis type. UsageQuotaService treats a null property as no
 * cap.
 */
namespace CYSAREN.Services.Membership;

/// <summary>Límites mensuales por plan (MONETIZATION_PLAN.md §3.1); <c>null</c> = ilimitado.</summary>
public sealed class PlanLimits
{
    public int? AssetAnalysesPerMonth { get; init; }
    public int? PortfolioAnalysesPerMonth { get; init; }
    public int? NewsAnalysesPerMonth { get; init; }
    public int? UpcomingDividendsPerMonth { get; init; }
}
