using System;
using System.Threading;
using System.Threading.Tasks;

namespace CYSAREN.Services.AiServices
{
    /// <summary>
    /// Fachada sobre los clientes de IA de texto (Gemini, Groq y DeepSeek). Lanza
    /// InvalidOperationException controlada si no hay ninguna clave configurada o si la
    /// llamada falla.
    ///
    /// Cadena de fallback: Gemini primero; si Gemini está saturado (429/503…), cae a Groq;
    /// si Groq también está saturado, cae a DeepSeek.
    ///
    /// IMPORTANTE: sólo se cae al siguiente proveedor cuando el error devuelto por el
    /// anterior es de "saturación/overload" (HTTP 429 o 503, o contenido reconocible tipo
    /// "overloaded"/"UNAVAILABLE"/"RESOURCE_EXHAUSTED"/rate-limit), NO ante cualquier
    /// fallo. Los otros errores se propagan tal cual al usuario: así no se enmascaran
    /// problemas reales de configuración o de contenido.
    /// </summary>
    public sealed class AiTextClient
    {
        private readonly GeminiClient _gemini = new GeminiClient();
        private readonly GroqClient _groq = new GroqClient();
        private readonly DeepSeekClient _deepseek = new DeepSeekClient();

        /// <summary>
        /// Cuál cliente acabó generando la última respuesta con éxito
        /// ("Gemini", "Groq" o "DeepSeek"), o null si todavía no se ha llamado nunca a
        /// <see cref="GenerateAsync"/>. Útil para que el llamador lo etiquete en su propia
        /// respuesta.
        /// </summary>
        public string LastProviderUsed { get; private set; }

        /// <summary>
        /// True if any single provider has a key, even when Gemini has none.
        /// </summary>
        public static bool HasApiKey => GeminiClient.HasApiKey || GroqClient.HasApiKey || DeepSeekClient.HasApiKey;

        public async Task<string> GenerateAsync(string userPrompt, string systemInstruction = null, bool expectJson = false, bool useSearchGrounding = false, CancellationToken cancellationToken = default)
        {
            if (!HasApiKey)
                throw new InvalidOperationException("Servicio de IA no disponible en este momento. Inténtalo más tarde o, si es la versión de escritorio, configura al menos una clave en Configuración > Inteligencia Artificial.");

            // The order is fixed: Gemini, then Groq, then DeepSeek. A provider without a key is
            // skipped, so a saturated Gemini with only DeepSeek configured goes straight to
            // DeepSeek.
            if (GeminiClient.HasApiKey)
            {
                try
                {
                    var result = await _gemini.GenerateAsync(userPrompt, systemInstruction, expectJson, useSearchGrounding, cancellationToken);
                    // Set only on success, so after a failure it keeps the previous provider.
                    LastProviderUsed = "Gemini";
                    return result;
                }
                catch (InvalidOperationException ex) when (IsSaturationError(ex.Message) && (GroqClient.HasApiKey || DeepSeekClient.HasApiKey))
                {
                    // Gemini saturado: probar el siguiente proveedor de la cadena.
                }
            }

            if (GroqClient.HasApiKey)
            {
                try
                {
                    // Groq and DeepSeek are not given useSearchGrounding, so a fallback answer has
                    // no search grounding.
                    var result = await _groq.GenerateAsync(userPrompt, systemInstruction, expectJson, cancellationToken);
                    LastProviderUsed = "Groq";
                    return result;
                }
                catch (InvalidOperationException ex) when (IsSaturationError(ex.Message) && DeepSeekClient.HasApiKey)
                {
                    // Groq saturado: continuar la cadena con DeepSeek.
                }
            }

            // DeepSeek has no catch. Any error it raises, saturation included, reaches the caller.
            if (DeepSeekClient.HasApiKey)
            {
                var result = await _deepseek.GenerateAsync(userPrompt, systemInstruction, expectJson, cancellationToken);
                LastProviderUsed = "DeepSeek";
                return result;
            }

            throw new InvalidOperationException("No se pudo generar la respuesta con ningún proveedor de IA configurado.");
        }

        // "Saturación" = el proveedor no puede atender la petición AHORA MISMO, no un fallo
        // de tu código/datos. Se reconoce por el código HTTP (429/503) en el mensaje o por
        // textos habituales de sobrecarga o límite de peticiones.
        private static bool IsSaturationError(string message)
        {
            if (string.IsNullOrEmpty(message)) return false;
            // Status codes must appear in parentheses and are matched exactly, so a bare "429"
            // elsewhere in the text does not count. The text checks ignore case, so "Service
            // Unavailable" matches.
            return message.Contains("(429)", StringComparison.Ordinal)
                || message.Contains("(503)", StringComparison.Ordinal)
                || message.Contains("overloaded", StringComparison.OrdinalIgnoreCase)
                || message.Contains("UNAVAILABLE", StringComparison.OrdinalIgnoreCase)
                || message.Contains("RESOURCE_EXHAUSTED", StringComparison.OrdinalIgnoreCase)
                || message.Contains("rate_limit", StringComparison.OrdinalIgnoreCase)
                || message.Contains("rate limit", StringComparison.OrdinalIgnoreCase);
        }
    }
}
