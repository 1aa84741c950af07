using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using CYSAREN.Services.MarketData;

namespace CYSAREN.Services.AiServices;

/// <summary>
/// Cliente de DeepSeek (API de chat compatible con OpenAI). Clave "DeepSeek" en
/// <see cref="ProviderKeyService"/>. Los fallos se lanzan como InvalidOperationException con el
/// código HTTP entre paréntesis (429/503 = saturación para AiTextClient).
/// </summary>
public sealed class DeepSeekClient
{
    private const string ProviderName = "DeepSeek";
    private const string Model = "deepseek-chat";
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(120) };

    public static bool HasApiKey => !string.IsNullOrWhiteSpace(ProviderKeyService.Instance.GetKey(ProviderName));

    public async Task<string> GenerateAsync(string userPrompt, string? systemInstruction = null, bool requireJsonObject = false,
        CancellationToken cancellationToken = default)
    {
        var apiKey = ProviderKeyService.Instance.GetKey(ProviderName);
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new InvalidOperationException("No hay clave de DeepSeek configurada.");

        var messages = new List<object>();
        if (!string.IsNullOrWhiteSpace(systemInstruction))
            messages.Add(new { role = "system", content = systemInstruction });
        messages.Add(new { role = "user", content = userPrompt });
        var body = new Dictionary<string, object> { ["model"] = Model, ["messages"] = messages };
        if (requireJsonObject)
            body["response_format"] = new { type = "json_object" };

        using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.deepseek.com/chat/completions")
        {
            Content = JsonContent.Create(body),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

        using var response = await _http.SendAsync(request, cancellationToken);
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        var root = doc.RootElement;

        if (!response.IsSuccessStatusCode)
        {
            var message = root.TryGetProperty("error", out var error) ? JsonResponseHelper.GetString(error, "message") ?? json : json;
            throw new InvalidOperationException($"Error de DeepSeek ({(int)response.StatusCode}): {message}");
        }

        if (!root.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0
            || !choices[0].TryGetProperty("message", out var message0))
            throw new InvalidOperationException("DeepSeek no devolvió ninguna respuesta.");

        return JsonResponseHelper.GetString(message0, "content") ?? "";
    }
}
