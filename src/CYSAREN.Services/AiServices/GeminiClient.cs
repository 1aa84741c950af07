using System.Net.Http.Json;
using System.Text.Json;
using CYSAREN.Services.MarketData;

namespace CYSAREN.Services.AiServices;

/// <summary>
/// Cliente de Google Gemini (generateContent), con búsqueda de Google opcional (grounding).
/// Clave "Gemini" en <see cref="ProviderKeyService"/>. Los fallos se lanzan como
/// InvalidOperationException con el código HTTP entre paréntesis y el estado de Gemini, para que
/// AiTextClient reconozca la saturación (429/503, UNAVAILABLE, RESOURCE_EXHAUSTED).
/// </summary>
public sealed class GeminiClient
{
    private const string ProviderName = "Gemini";
    private const string Model = "gemini-2.5-flash";
    /// <summary>
    /// Shared by all instances. A call running past 120 s throws TaskCanceledException, not the
    /// InvalidOperationException used below.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(120) };

    public static bool HasApiKey => !string.IsNullOrWhiteSpace(ProviderKeyService.Instance.GetKey(ProviderName));

    public async Task<string> GenerateAsync(string userPrompt, string? systemInstruction = null, bool requireJsonObject = false,
        bool useSearchGrounding = false, CancellationToken cancellationToken = default)
    {
        // Read on every call rather than cached in this class.
        var apiKey = ProviderKeyService.Instance.GetKey(ProviderName);
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new InvalidOperationException("No hay clave de Gemini configurada.");

        var body = new Dictionary<string, object>
        {
            ["contents"] = new[] { new { role = "user", parts = new[] { new { text = userPrompt } } } },
        };
        if (!string.IsNullOrWhiteSpace(systemInstruction))
            body["systemInstruction"] = new { parts = new[] { new { text = systemInstruction } } };
        // Gemini no admite la respuesta JSON forzada junto con herramientas: con búsqueda, el JSON
        // se extrae del texto (JsonResponseHelper.ExtractJson).
        if (useSearchGrounding)
            body["tools"] = new[] { new { google_search = new { } } };
        else if (requireJsonObject)
            body["generationConfig"] = new { responseMimeType = "application/json" };

        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"https://generativelanguage.googleapis.com/v1beta/models/{Model}:generateContent")
        {
            Content = JsonContent.Create(body),
        };
        request.Headers.Add("x-goog-api-key", apiKey);

        using var response = await _http.SendAsync(request, cancellationToken);
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        // An empty body is parsed as "{}" so a failed call still reaches the status-code message
        // instead of failing in Parse.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        var root = doc.RootElement;

        if (!response.IsSuccessStatusCode)
        {
            var message = json;
            var status = "";
            // Without an "error" object the raw body serves as the message and the status stays
            // blank.
            if (root.TryGetProperty("error", out var error))
            {
                message = JsonResponseHelper.GetString(error, "message") ?? json;
                status = JsonResponseHelper.GetString(error, "status") ?? "";
            }
            // La búsqueda de Google no está disponible con la clave del nivel gratuito.
            if (useSearchGrounding && status == "FAILED_PRECONDITION")
                throw new InvalidOperationException($"La búsqueda web de Gemini no está disponible en el nivel gratuito de Gemini ({(int)response.StatusCode}): {message}");
            // Keep the "(code)" and status text in this format, because AiTextClient looks for
            // them to detect saturation.
            throw new InvalidOperationException($"Error de Gemini ({(int)response.StatusCode}) {status}: {message}");
        }

        // Only the first candidate is read. Any missing level down to content.parts counts as no
        // answer.
        if (!root.TryGetProperty("candidates", out var candidates) || candidates.ValueKind != JsonValueKind.Array
            || candidates.GetArrayLength() == 0
            || !candidates[0].TryGetProperty("content", out var content)
            || !content.TryGetProperty("parts", out var parts) || parts.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("Gemini no devolvió ninguna respuesta.");

        // Parts without text add nothing and the rest are joined with no separator. The result can
        // be an empty string.
        return string.Concat(parts.EnumerateArray().Select(p => JsonResponseHelper.GetString(p, "text") ?? ""));
    }
}
