/*
 * Exception raised when a monthly analysis quota is spent. It carries the quota type, plan, limit
 * and used count, and builds its Spanish message from them.
 */
namespace CYSAREN.Services.Membership;

public sealed class QuotaExceededException : Exception
{
    public AnalysisQuotaType QuotaType { get; }
    public MembershipPlan Plan { get; }
    public int Limit { get; }
    public int Used { get; }

    public QuotaExceededException(AnalysisQuotaType quotaType, MembershipPlan plan, int limit, int used)
        : base(BuildMessage(quotaType, plan, limit, used))
    {
        QuotaType = quotaType;
        Plan = plan;
        Limit = limit;
        Used = used;
    }

    /// <summary>
    /// Static because it runs inside the base constructor call, before any property is set.
    /// </summary>
    private static string BuildMessage(AnalysisQuotaType quotaType, MembershipPlan plan, int limit, int used)
    {
        var kind = quotaType switch
        {
            AnalysisQuotaType.Asset => "de activo",
            AnalysisQuotaType.News => "de noticias de cartera",
            AnalysisQuotaType.UpcomingDividends => "de próximos dividendos",
            _ => "de cartera"
        };

        // A zero limit for news or dividends means the plan lacks the feature, so the text asks
        // for an upgrade instead of showing a count. Asset with limit 0, as on Free, still gets
        // the count message, reading "(0/0 este mes)".
        if (quotaType == AnalysisQuotaType.News && limit == 0)
            return "Las noticias filtradas por IA están disponibles en los planes Lite y Premium. Sube de plan en Configuración > Plan para usar esta función.";

        if (quotaType == AnalysisQuotaType.UpcomingDividends && limit == 0)
            return "La lista de próximos dividendos está disponible en los planes Lite y Premium. Sube de plan en Configuración > Plan para usar esta función.";

        // The recharge offer is appended only for non-Free plans.
        var recharge = plan == MembershipPlan.Free
            ? ""
            : " También puedes comprar un bono de 10 consultas (2,50 €, no caduca) en Configuración > Plan.";

        return $"Has alcanzado el límite de análisis {kind} de tu plan {UsageQuotaService.PlanName(plan)} ({used}/{limit} este mes). " +
               "Sube de plan en Configuración > Plan para seguir analizando, o espera al mes que viene." +
               recharge;
    }
}
