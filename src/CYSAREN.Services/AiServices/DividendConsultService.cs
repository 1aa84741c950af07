namespace CYSAREN.Services.AiServices;

/// <summary>
/// Consulta de dividendos. Aquí solo la regla que usan el catálogo y la ficha de fondos para
/// distinguir un ISIN de un ticker.
/// </summary>
public static class DividendConsultService
{
    /// <summary>
    /// ¿Tiene el texto forma de ISIN? Dos letras de país, nueve caracteres alfanuméricos y un
    /// dígito de control (p. ej. "ES0113900J37").
    /// </summary>
    public static bool LooksLikeIsin(string? text)
    {
        // Null or blank input becomes empty and fails the length check. Surrounding spaces and
        // lower case are accepted, so " es0113900j37 " passes.
        var code = text?.Trim().ToUpperInvariant() ?? string.Empty;
        // Only the shape is checked. The last digit is not verified against the rest of the code.
        return code.Length == 12
               && char.IsAsciiLetterUpper(code[0]) && char.IsAsciiLetterUpper(code[1])
               && code[2..11].All(char.IsAsciiLetterOrDigit)
               && char.IsAsciiDigit(code[11]);
    }
}
