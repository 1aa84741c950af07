namespace CYSAREN.Services.AiServices;

/// <summary>Consulta de dividendos.</summary>
public sealed class DividendConsultService
{
    /// <summary>
    /// ¿Tiene forma de ISIN? Dos letras de país, nueve caracteres alfanuméricos y un dígito de
    /// control (p. ej. ES0113900J37). Los fondos sin ticker se guardan con su ISIN como ticker.
    /// </summary>
    public static bool LooksLikeIsin(string? code)
    {
        var text = code?.Trim().ToUpperInvariant() ?? "";
        return text.Length == 12
               && char.IsAsciiLetterUpper(text[0]) && char.IsAsciiLetterUpper(text[1])
               && text[2..11].All(char.IsAsciiLetterOrDigit)
               && char.IsAsciiDigit(text[11]);
    }
}
