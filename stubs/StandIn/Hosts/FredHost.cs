// Stand-in de FRED (api.stlouisfed.org/fred/series/observations) sobre data/fred.csv (DFF, DGS10, DGS3MO,
// CPIAUCSL, UNRATE; un dato al mes). Cualquier api_key no vacía vale; sin ella, 400 como FRED.
namespace StandIn.Hosts;

public static class FredHost
{
    public const string Host = "api.stlouisfed.org";

    /// <summary>
    /// The answer is always JSON and file_type is ignored, while FRED defaults to XML; observations
    /// here carry no realtime_start or realtime_end.
    /// </summary>
    public static void Map(WebApplication app)
        => app.MapGet("/fred/series/observations", (string? series_id, string? api_key, string? sort_order, int? limit) =>
        {
            if (string.IsNullOrWhiteSpace(api_key))
                return Error("Bad Request.  Variable api_key is not set. Read https://fred.stlouisfed.org/docs/api/api_key.html for more information.");
            if (series_id is null || !MarketData.Fred.TryGetValue(series_id, out var series))
                return Error("Bad Request.  The series does not exist.");

            var rows = series.Where(o => o.Date <= DateTime.Today);
            if (sort_order == "desc") rows = rows.Reverse();
            var observations = rows.Take(limit ?? 100000).Select(o => new { date = o.Date.ToString("yyyy-MM-dd"), value = o.Value });
            return Results.Json(new { observations });
        }).RequireHost(Host);

    private static IResult Error(string message) => Results.Json(new { error_code = 400, error_message = message }, statusCode: 400);
}
