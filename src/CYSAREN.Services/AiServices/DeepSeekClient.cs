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

    /// <summary>
    /// Delegates the key check to OpenAiChatClient under the same provider name passed by
    /// GenerateAsync.
    /// </summary>
    public static bool HasApiKey => OpenAiChatClient.HasApiKey(ProviderName);

    /// <summary>
    /// Only the endpoint and model are set here. The request and its error handling are left to
    /// OpenAiChatClient.
    /// </summary>
    public Task<string> GenerateAsync(string userPrompt, string? systemInstruction = null, bool requireJsonObject = false,
        CancellationToken cancellationToken = default)
        => OpenAiChatClient.GenerateAsync(ProviderName,
            "https://api.deepseek.com/chat/completions",
            Model, userPrompt, systemInstruction, requireJsonObject, cancellationToken);
}
