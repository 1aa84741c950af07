/*
 * The four analysis kinds that carry a usage quota.
 */
namespace CYSAREN.Services.Membership;

public enum AnalysisQuotaType
{
    Asset,
    Portfolio,
    News,
    UpcomingDividends
}
