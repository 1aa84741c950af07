using System.Net.Http.Json;
using System.Text.Json;
using CYSAREN.Services.MarketData;

namespace CYSAREN.Services.AiServices;

/// <summary>
/// Búsqueda web de Tavily (POST /search), contexto para los análisis de IA cuando no se usa la
/// búsqueda propia de Gemini. Clave "Tavily" en <see cref="ProviderKeyService"/>.
/// </summary>
public sealed class TavilyClient
{
    private const string ProviderName = "Tavily";
    /// <summary>
    /// A 30-second timeout, separate from the AI clients, so a slow search fails before the AI
    /// call.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static bool HasApiKey => !string.IsNullOrWhiteSpace(ProviderKeyService.Instance.GetKey(ProviderName));

    /// <summary>
    /// Busca <paramref name="query"/>; <paramref name="topic"/> "general", "news" o "finance";
    /// <paramref name="days"/> limita las noticias a los últimos días (null = sin límite).
    /// </summary>
    public async Task<IReadOnlyList<TavilySearchResult>> SearchAsync(string query, int maxResults = 5, string topic = "general",
        int? days = null, CancellationToken cancellationToken = default)
    {
        // A missing key throws. Callers that want a silent skip should check HasApiKey first.
        var apiKey = ProviderKeyService.Instance.GetKey(ProviderName);
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new InvalidOperationException("No hay clave de Tavily configurada.");

        // Tavily takes the key in the JSON body as "api_key", so no Authorization header is set.
        var body = new Dictionary<string, object>
        {
            ["api_key"] = apiKey,
            ["query"] = query,
            ["max_results"] = maxResults,
            ["topic"] = topic,
            ["search_depth"] = "basic",
        };
        // "days" is sent only when given. A null value means the provider applies no date limit.
        if (days is not null)
            body["days"] = days.Value;

        using var response = await _http.PostAsync("https://api.tavily.com/search", JsonContent.Create(body), cancellationToken);
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        // The error message includes the full response body after the status code.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Error de Tavily ({(int)response.StatusCode}): {json}");

        // A success body that is not JSON makes Parse throw. This is not turned into
        // InvalidOperationException.
        using var doc = JsonDocument.Parse(json);
        var results = new List<TavilySearchResult>();
        // A missing or non-array "results" gives an empty list, not an error.
        if (doc.RootElement.TryGetProperty("results", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in items.EnumerateArray())
            {
                results.Add(new TavilySearchResult
                {
                    Title = JsonResponseHelper.GetString(item, "title") ?? "",
                    Url = JsonResponseHelper.GetString(item, "url") ?? "",
                    Content = JsonResponseHelper.GetString(item, "content") ?? "",
                    PublishedDate = JsonResponseHelper.GetString(item, "published_date"),
                });
            }
        }
        return results;
    }
}
