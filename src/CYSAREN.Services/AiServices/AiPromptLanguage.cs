using CYSAREN.Services.Settings;

namespace CYSAREN.Services.AiServices
{
    /// <summary>
    /// Centraliza la instrucción extra que se inyecta en los suplementos de systemInstruction
    /// de los prompts de texto para que el idioma de la respuesta respete el idioma de
    /// interfaz seleccionado por el usuario (es/en/de). Los prompts originales están todos en
    /// castellano por defecto; si el usuario eligió otro idioma, la IA recibe una instrucción
    /// adicional al final de su systemInstruction especificando el idioma de salida.
    /// </summary>
    public static class AiPromptLanguage
    {
        /// <summary>
        /// Devuelve la instrucción de idioma a añadir al prompt del sistema según el idioma
        /// indicado o, si no se indica, el idioma de interfaz actual. Para inglés o alemán
        /// pide a la IA que escriba todo el texto narrativo en ese idioma; en cualquier otro
        /// caso, en español. Los campos con valor literal fijo en español se mantienen.
        /// </summary>
        public static string NarrativeInstruction(AppLanguage? language = null)
        {
            // A null argument means the interface language at call time, so a change of language
            // applies to the next prompt built.
            var lang = language ?? LocalizationService.Instance.CurrentLanguage;
            // Only English and German get their own text; Spanish and any other enum value get the
            // Spanish instruction. Each text begins with a blank line so it reads as a separate
            // paragraph after the existing systemInstruction. All three exempt fields fixed to
            // Spanish literals, so those values stay the same whatever language is chosen.
            return lang switch
            {
                AppLanguage.English => "\n\nIMPORTANT: Write every piece of narrative text in your response (summaries, news items, rationale, alerts, opportunities, risks, recommendations, notes) in English — TRANSLATE it if the original source (e.g. the web context) is in a different language, never copy it verbatim in that other language. This does NOT apply to any field explicitly told above to use a fixed literal value in Spanish (such as \"recommendation\" or similar classification fields) — those must stay exactly as specified in Spanish regardless of this instruction.",
                AppLanguage.German => "\n\nWICHTIG: Schreibe jeden narrativen Text in deiner Antwort (Zusammenfassungen, Nachrichten, Begründungen, Warnungen, Chancen, Risiken, Empfehlungen, Notizen) auf Deutsch — ÜBERSETZE ihn, wenn die Originalquelle (z. B. der Web-Kontext) in einer anderen Sprache ist, kopiere ihn niemals unverändert in dieser anderen Sprache. Dies gilt NICHT für Felder, die oben ausdrücklich einen festen Wert auf Spanisch verlangen (wie \"recommendation\" oder ähnliche Klassifizierungsfelder) — diese müssen exakt wie angegeben auf Spanisch bleiben, unabhängig von dieser Anweisung.",
                _ => "\n\nIMPORTANTE: Escribe todo el texto narrativo de tu respuesta (resúmenes, noticias, motivos, alertas, oportunidades, riesgos, recomendaciones, notas) en español — TRADÚCELO si la fuente original (por ejemplo, el contexto web) está en otro idioma; nunca lo copies tal cual en ese otro idioma. Esto no aplica a los campos que arriba se piden con un valor fijo también en español (como \"recommendation\" u otros campos de clasificación), que deben mantenerse exactamente como se indica.",
            };
        }
    }
}
