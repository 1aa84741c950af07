// Stand-in de OpenFIGI (api.openfigi.com/v3/mapping): un resultado por trabajo y en el mismo orden,
// buscando por TICKER (símbolo base) o por ID_ISIN en data/tickers.csv. Sin API key: hasta 10 trabajos.
using System.Text.Json;

namespace StandIn.Hosts;

public static class OpenFigiHost
{
    public const string Host = "api.openfigi.com";

    public static void Map(WebApplication app)
        => app.MapPost("/v3/mapping", async (HttpRequest request) =>
        {
            JsonElement jobs;
            try
            {
                jobs = (await JsonDocument.ParseAsync(request.Body)).RootElement;
            }
            catch (JsonException)
            {
                return Results.Text("Invalid JSON.", statusCode: 400);
            }
            if (jobs.ValueKind != JsonValueKind.Array)
                return Results.Text("Request body must be a JSON array.", statusCode: 400);
            if (jobs.GetArrayLength() > 10)
                return Results.Text("Too many mapping jobs. Max 10 jobs per request.", statusCode: 413);

            return Results.Json(jobs.EnumerateArray().Select(Map).ToList());
        }).RequireHost(Host);

    private static object Map(JsonElement job)
    {
        string Get(string name) => job.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        var (idType, idValue) = (Get("idType"), Get("idValue"));
        if (idType is not ("TICKER" or "ID_ISIN"))
            return new { error = "Invalid idType." };

        var data = MarketData.Securities
            .Where(s => s.Isin.Length > 0)
            .Where(s => idType == "ID_ISIN"
                ? s.Isin.Equals(idValue, StringComparison.OrdinalIgnoreCase)
                : s.BaseSymbol.Equals(idValue, StringComparison.OrdinalIgnoreCase))
            .Select(s => new { ticker = s.BaseSymbol, name = s.Name.ToUpperInvariant(), exchCode = ExchCode(s) })
            .ToList();
        return data.Count > 0 ? new { data } : (object)new { warning = "No identifier found." };
    }

    /// <summary>Código de mercado de Bloomberg: la bolsa española es SM; lo de EE.UU., el compuesto US.</summary>
    private static string ExchCode(Security s) => s.Exchange == "MCE" ? "SM" : "US";
}
