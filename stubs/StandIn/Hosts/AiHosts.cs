// Stand-in de los modelos de IA y del buscador que usan GeminiClient, GroqClient, DeepSeekClient y TavilyClient:
//   Gemini   POST https://generativelanguage.googleapis.com/v1beta/models/{modelo}:generateContent
//            clave en la cabecera x-goog-api-key; cuerpo {contents:[{role,parts:[{text}]}],
//            systemInstruction:{parts:[{text}]}, tools:[{google_search:{}}]?, generationConfig:{responseMimeType}?}
//            → {candidates:[{content:{parts:[{text}]}}]}
//            error → {error:{code, message, status}}
//   Groq     POST https://api.groq.com/openai/v1/chat/completions   (Authorization: Bearer clave)
//   DeepSeek POST https://api.deepseek.com/chat/completions          (Authorization: Bearer clave)
//            cuerpo OpenAI {model, messages:[{role:"system"|"user", content}], response_format:{type:"json_object"}?}
//            → {choices:[{message:{content}}]}
//            error → {error:{message, type, code}}
//   Tavily   POST https://api.tavily.com/search   {api_key, query, max_results, topic, days?}
//            → {results:[{title, url, content, published_date (yyyy-MM-dd)}]}; error → {detail:{error}}
// Claves especiales (cualquier otra clave no vacía vale; sin clave → 401/403 como el servicio real):
//   una clave que empieza por "overloaded" → Gemini 503 {status:"UNAVAILABLE", message:"The model is overloaded…"},
//   Groq/DeepSeek 503 {code:"overloaded"} (para probar el respaldo Gemini → Groq → DeepSeek);
//   una clave de Gemini que empieza por "freetier" → 400 FAILED_PRECONDITION "Search Grounding is not supported…"
//   si la petición pide google_search (la negativa del nivel gratuito).
// Las respuestas de los modelos tienen la forma JSON que pide el prompt (análisis de activo, de dividendos o
// ficha de fondo) y se rellenan con lo que trae el propio prompt: ticker y nombre, precio y variación, la señal
// técnica global, Paranoia, la línea de dividendos y los resultados web (Tavily) que se le dieron. Tavily busca
// los símbolos de la consulta en MarketData y devuelve la última sesión y, si la consulta habla de dividendos,
// los dividendos pagados.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static StandIn.Hosts.SupabaseHost;

namespace StandIn.Hosts;

public static class AiHosts
{
    private static readonly JsonSerializerOptions _relaxed = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static void Map(WebApplication app)
    {
        app.MapPost("/v1beta/models/{action}", Gemini).RequireHost("generativelanguage.googleapis.com");
        app.MapPost("/openai/v1/chat/completions", Chat).RequireHost("api.groq.com");
        app.MapPost("/chat/completions", Chat).RequireHost("api.deepseek.com");
        app.MapPost("/search", Tavily).RequireHost("api.tavily.com");
    }

    private static JsonObject Error(int code, string message, string status) =>
        new() { ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["status"] = status } };

    private static IEnumerable<string> Texts(JsonNode? parts) =>
        parts is JsonArray a ? a.Select(p => Str(p?["text"]) ?? "") : [];

    private static async Task<IResult> Gemini(HttpRequest r, string action)
    {
        // Only the x-goog-api-key header is read; a key sent as the key query parameter, which the
        // real Gemini API also accepts, counts as missing and gets 403.
        var key = r.Headers["x-goog-api-key"].ToString();
        var body = await Body(r);
        if (key.Length == 0)
            return Json(Error(403, "Method doesn't allow unregistered callers (callers without established identity). Please use API Key or other form of API consumer identity to call this API.", "PERMISSION_DENIED"), 403);
        // Other model methods such as streamGenerateContent or countTokens get 404 here, though
        // the real API serves them.
        if (!action.EndsWith(":generateContent"))
            return Json(Error(404, $"models/{action} is not found for API version v1beta.", "NOT_FOUND"), 404);
        if (key.StartsWith("overloaded"))
            return Json(Error(503, "The model is overloaded. Please try again later.", "UNAVAILABLE"), 503);
        var grounding = body["tools"] is JsonArray tools && tools.Any(t => t is JsonObject o && o.ContainsKey("google_search"));
        if (key.StartsWith("freetier") && grounding)
            return Json(Error(400, "Search Grounding is not supported for this API key's tier.", "FAILED_PRECONDITION"), 400);
        var system = string.Join("\n", Texts(body["systemInstruction"]?["parts"]));
        var user = string.Join("\n", (body["contents"] as JsonArray ?? []).SelectMany(c => Texts(c?["parts"])));
        if (user.Length == 0)
            return Json(Error(400, "* GenerateContentRequest.contents: contents is not specified", "INVALID_ARGUMENT"), 400);
        var text = Answer(system, user);
        // The reply carries only the candidate's text part; the real service also returns fields
        // such as finishReason, the content role and usageMetadata.
        return Json(new JsonObject
        {
            ["candidates"] = new JsonArray(new JsonObject
            {
                ["content"] = new JsonObject { ["parts"] = new JsonArray(new JsonObject { ["text"] = text }) },
            }),
        });
    }

    private static async Task<IResult> Chat(HttpRequest r)
    {
        var auth = r.Headers.Authorization.ToString();
        var key = auth.StartsWith("Bearer ") ? auth[7..].Trim() : "";
        var body = await Body(r);
        if (key.Length == 0)
            return Json(new JsonObject { ["error"] = new JsonObject { ["message"] = "Invalid API Key", ["type"] = "invalid_request_error", ["code"] = "invalid_api_key" } }, 401);
        if (key.StartsWith("overloaded"))
            return Json(new JsonObject { ["error"] = new JsonObject { ["message"] = "The model is overloaded. Please try again later.", ["type"] = "service_unavailable", ["code"] = "overloaded" } }, 503);
        var messages = (body["messages"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        string Content(JsonObject m) => Str(m["content"]) ?? "";
        var system = string.Join("\n", messages.Where(m => Str(m["role"]) == "system").Select(Content));
        // Assistant and any other non-system messages are joined into the user text, and the model
        // field is never read, so any model name is accepted, unlike Groq and DeepSeek, which
        // reject unknown models.
        var user = string.Join("\n", messages.Where(m => Str(m["role"]) != "system").Select(Content));
        if (user.Length == 0)
            return Json(new JsonObject { ["error"] = new JsonObject { ["message"] = "'messages' must contain a user message", ["type"] = "invalid_request_error", ["code"] = null } }, 400);
        var text = Answer(system, user);
        // Only choices[0].message.content is sent; the real endpoints also return id, model, usage
        // and, per choice, index, finish_reason and the message role.
        return Json(new JsonObject
        {
            ["choices"] = new JsonArray(new JsonObject { ["message"] = new JsonObject { ["content"] = text } }),
        });
    }

    private static async Task<IResult> Tavily(HttpRequest r)
    {
        var body = await Body(r);
        var key = Str(body["api_key"]) ?? "";
        var query = Str(body["query"])?.Trim() ?? "";
        if (key.Length == 0) return Json(new JsonObject { ["detail"] = new JsonObject { ["error"] = "Unauthorized: missing or invalid API key." } }, 401);
        if (query.Length == 0) return Json(new JsonObject { ["detail"] = new JsonObject { ["error"] = "Query is missing." } }, 400);

        var max = (int?)body["max_results"] ?? 5;
        var days = (int?)body["days"];
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var facts = new List<(DateTime Date, string Title, string Content)>();
        foreach (var s in words.Select(MarketData.FindLoose).OfType<Security>().DistinctBy(s => s.Symbol))
        {
            if (MarketData.Quote(s) is { } q)
            {
                var change = q.Previous.Close == 0 ? 0 : (q.Last.Close - q.Previous.Close) / q.Previous.Close * 100m;
                facts.Add((q.Last.Date, $"{s.Name} ({s.Symbol}) cierra a {MarketData.Text(q.Last.Close, 2)} {s.Currency}",
                    $"{s.Name} ({s.Symbol}) cerró la sesión del {q.Last.Date:yyyy-MM-dd} a {MarketData.Text(q.Last.Close, 2)} {s.Currency}, " +
                    $"{MarketData.Text(change, 2)} % frente a la sesión anterior."));
            }
            if (query.Contains("dividend", StringComparison.OrdinalIgnoreCase))
                foreach (var d in MarketData.Dividends(s).OrderByDescending(d => d.ExDate).Take(4))
                    facts.Add((d.ExDate, $"{s.Name} ({s.Symbol}) paga {MarketData.Text(d.Amount, 4)} {s.Currency} por acción",
                        $"{s.Name} ({s.Symbol}) reparte un dividendo de {MarketData.Text(d.Amount, 4)} {s.Currency} por acción; " +
                        $"fecha ex-dividendo {d.ExDate:yyyy-MM-dd}, fecha de pago {d.PaymentDate:yyyy-MM-dd}."));
        }
        // The days cutoff counts back from the local date and the max_results cap applies after
        // it; the topic field is never read, and the result objects lack the score, query and
        // response_time fields the real Tavily reply carries.
        var results = facts.Where(f => days is null || f.Date >= DateTime.Today.AddDays(-days.Value)).Take(max).Select(f => (JsonNode)new JsonObject
        {
            // The url is derived from the title on a placeholder domain rather than pointing at a
            // source page: lowercased, each run of characters outside a-z and 0-9 becomes one
            // hyphen.
            ["title"] = f.Title, ["url"] = $"https://finanzas.example/{Regex.Replace(f.Title.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-')}",
            ["content"] = f.Content, ["published_date"] = f.Date.ToString("yyyy-MM-dd"),
        });
        return Json(new JsonObject { ["results"] = new JsonArray(results.ToArray()) });
    }

    // ---- respuestas de los modelos ----

    private static string Answer(string system, string user)
    {
        // The reply kind depends on which JSON field names the prompt contains, checked as
        // dividend, then fund, then asset; a prompt with none of them gets a plain-text summary of
        // its first three lines instead of a model answer.
        var prompt = system + "\n" + user;
        var valor = Regex.Match(user, @"Valor: (.+?) — (.*)");
        var (ticker, name) = (valor.Groups[1].Value.Trim(), valor.Groups[2].Value.Trim());
        var web = Regex.Matches(user, @"^- \[(.+?)\] (.+?) \(https?://[^)]*\): (.*)$", RegexOptions.Multiline);
        JsonObject answer;
        if (prompt.Contains("\"hasDividendData\""))
            answer = DividendAnswer(prompt, ticker, name, web);
        else if (prompt.Contains("\"managingEntity\""))
        {
            var fund = Regex.Match(user, @"Fund: (.*)\nISIN: (.*)\nTicker: (.*)");
            answer = RemoteApiHost.FundProfile(fund.Groups[2].Value.Trim() is { Length: > 0 } isin ? isin : fund.Groups[3].Value.Trim(),
                fund.Groups[1].Value.Trim());
        }
        else if (prompt.Contains("\"recommendation\""))
            answer = AssetAnswer(prompt, user, ticker, name, web);
        else
            return "Resumen de la consulta: " + string.Join(" ", user.Split('\n', StringSplitOptions.RemoveEmptyEntries).Take(3));
        return answer.ToJsonString(_relaxed);
    }

    private static JsonArray News(MatchCollection web, bool withDates, int max) =>
        new(web.Take(max).Select(m => withDates
            ? new JsonObject { ["text"] = m.Groups[2].Value, ["date"] = m.Groups[1].Value == "fecha desconocida" ? null : m.Groups[1].Value }
            : (JsonNode)JsonValue.Create(m.Groups[2].Value)).ToArray());

    private static JsonObject AssetAnswer(string prompt, string user, string ticker, string name, MatchCollection web)
    {
        var signal = Regex.Match(user, @"Señal técnica global.*?\):\s*(\w+)\s*\((\d+) Compra / (\d+) Neutral / (\d+) Venta\)");
        var price = Regex.Match(user, @"Precio actual: (.+?)\. Variación en los últimos (\d+) días con cotización \(.+?\): (\S+) %");
        var paranoia = Regex.Match(user, @"Índice Paranoia.*?señal (\w+)\.");
        var dividends = Regex.Match(user, @"Dividendos \(datos ya obtenidos[^)]*\): (.+)");
        var recommendation = signal.Groups[1].Value switch { "Compra" => "Comprar", "Venta" => "Vender", _ => "Mantener" };

        var rationale = signal.Success
            ? $"La señal técnica global es {signal.Groups[1].Value} ({signal.Groups[2].Value} Compra / {signal.Groups[3].Value} Neutral / {signal.Groups[4].Value} Venta), por lo que podrías valorar «{recommendation}»."
            : "No hay señal técnica global en el contexto, así que lo prudente sería «Mantener».";
        if (paranoia.Success) rationale += $" El índice Paranoia da señal {paranoia.Groups[1].Value}.";
        if (dividends.Success) rationale += $" A tener en cuenta los dividendos: {dividends.Groups[1].Value.Trim()}";
        rationale += " Riesgo: el análisis se apoya solo en los datos facilitados.";

        var answer = new JsonObject
        {
            ["recommendation"] = recommendation,
            ["fundamentalSummary"] = price.Success
                ? $"{name} ({ticker}) cotiza a {price.Groups[1].Value}, con una variación del {price.Groups[3].Value} % en los últimos {price.Groups[2].Value} días con cotización."
                : $"{name} ({ticker}): el contexto no trae datos de precio con los que valorar la evolución.",
            ["news"] = News(web, withDates: true, max: 3),
            ["rationale"] = rationale,
        };
        if (prompt.Contains("\"financialHighlightsSummary\"")) answer["financialHighlightsSummary"] = null;
        if (prompt.Contains("\"analystConsensusSummary\"")) answer["analystConsensusSummary"] = null;
        return answer;
    }

    private static JsonObject DividendAnswer(string prompt, string ticker, string name, MatchCollection web)
    {
        var today = Regex.Match(prompt, @"HOY es (\d{4}-\d{2}-\d{2})") is { Success: true } t ? t.Groups[1].Value : DateTime.UtcNow.ToString("yyyy-MM-dd");
        var found = web.Select(m => Regex.Match(m.Groups[3].Value, @"dividendo de ([\d.]+) (\w+) por acción; fecha ex-dividendo (\d{4}-\d{2}-\d{2})"))
            .Where(m => m.Success).DistinctBy(m => m.Groups[3].Value).OrderByDescending(m => m.Groups[3].Value).ToList();
        var past = found.Where(m => string.CompareOrdinal(m.Groups[3].Value, today) <= 0).ToList();
        // found is sorted newest first, so LastOrDefault over the future ex-dates picks the
        // earliest upcoming one rather than the furthest.
        var next = found.LastOrDefault(m => string.CompareOrdinal(m.Groups[3].Value, today) > 0);
        var months = past.Select(m => int.Parse(m.Groups[3].Value[5..7])).Distinct().Order()
            .Select(m => RemoteApiHost.Months[m - 1]).ToList();
        decimal Amount(Match m) => decimal.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        return new JsonObject
        {
            ["hasDividendData"] = found.Count > 0,
            ["historicalDividends"] = new JsonArray(past.Select(m => (JsonNode)new JsonObject
            {
                ["date"] = m.Groups[3].Value, ["amount"] = Amount(m), ["note"] = $"Dividendo en {m.Groups[2].Value}",
            }).ToArray()),
            ["nextDividend"] = next is null ? null : new JsonObject { ["date"] = next.Groups[3].Value, ["amount"] = Amount(next), ["estimated"] = false },
            ["paymentPattern"] = months.Count == 0 ? null : $"Pagos recientes en los meses de {string.Join(", ", months)}",
            ["consensusEstimate"] = null,
            ["news"] = News(web, withDates: false, max: 5),
            ["summary"] = found.Count > 0
                ? $"{name} ({ticker}) ha repartido {past.Count} dividendos recientes; el último, de {past.FirstOrDefault()?.Groups[1].Value ?? next!.Groups[1].Value} {found[0].Groups[2].Value} por acción."
                : $"No se han encontrado datos fiables de dividendos de {name} ({ticker}) en la información disponible.",
        };
    }
}
