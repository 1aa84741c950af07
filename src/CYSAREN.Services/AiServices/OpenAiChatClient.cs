using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using CYSAREN.Services.MarketData;

namespace CYSAREN.Services.AiServices;

/// <summary>
/// Llamada de chat compatible con OpenAI que comparten GroqClient y DeepSeekClient: clave del proveedor en
/// <see cref="ProviderKeyService"/>; los fallos se lanzan como InvalidOperationException con el código HTTP
/// entre paréntesis (429/503 = saturación para AiTextClient).
/// </summary>
internal static class OpenAiChatClient
{
    /// <summary>
    /// One client is shared by every call and provider, and it allows up to 120 seconds per
    /// request.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(120) };

    public static bool HasApiKey(string providerName) => !string.IsNullOrWhiteSpace(ProviderKeyService.Instance.GetKey(providerName));

    public static async Task<string> GenerateAsync(string providerName, string url, string model, string userPrompt,
        string? systemInstruction, bool requireJsonObject, CancellationToken cancellationToken)
    {
        // The key is read again on every call, so a key changed in settings takes effect on the
        // next request without a restart.
        var apiKey = ProviderKeyService.Instance.GetKey(providerName);
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new InvalidOperationException($"No hay clave de {providerName} configurada.");

        var messages = new List<object>();
        // A blank system instruction is left out, so the request then carries only the user
        // message.
        if (!string.IsNullOrWhiteSpace(systemInstruction))
            messages.Add(new { role = "system", content = systemInstruction });
        messages.Add(new { role = "user", content = userPrompt });
        var body = new Dictionary<string, object> { ["model"] = model, ["messages"] = messages };
        if (requireJsonObject)
            body["response_format"] = new { type = "json_object" };

        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(body),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

        using var response = await _http.SendAsync(request, cancellationToken);
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        // Un error puede llegar como página HTML (p. ej. de una pasarela saturada): lo que no es JSON se lee como vacío
        using var doc = JsonDocument.Parse(json.TrimStart().StartsWith('{') ? json : "{}");
        var root = doc.RootElement;

        if (!response.IsSuccessStatusCode)
        {
            // If there is no error.message, the message is the whole raw body, HTML pages
            // included. The status code stays in the parentheses that callers check.
            var message = root.TryGetProperty("error", out var error) ? JsonResponseHelper.GetString(error, "message") ?? json : json;
            throw new InvalidOperationException($"Error de {providerName} ({(int)response.StatusCode}): {message}");
        }

        // A success body with no choices array, an empty array, or a first choice without
        // "message" all give the same "no response" error.
        if (!root.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0
            || !choices[0].TryGetProperty("message", out var message0))
            throw new InvalidOperationException($"{providerName} no devolvió ninguna respuesta.");

        // Only the first choice is read. Missing or non-string content gives an empty string, not
        // an error.
        return JsonResponseHelper.GetString(message0, "content") ?? "";
    }
}
