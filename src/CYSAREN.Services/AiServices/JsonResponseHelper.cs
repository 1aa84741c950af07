using System.Globalization;
using System.Text.Json;

namespace CYSAREN.Services.AiServices;

/// <summary>Lectura tolerante de las respuestas JSON de los modelos de IA.</summary>
public static class JsonResponseHelper
{
    /// <summary>
    /// El objeto JSON de una respuesta de texto: quita el bloque de código markdown y el texto de
    /// alrededor (del primer '{' al último '}'). Sin llaves devuelve el texto tal cual.
    /// </summary>
    public static string ExtractJson(string? raw)
    {
        var text = (raw ?? "").Trim();
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        // Keeps nested braces because it cuts at the last '}'. "```json\n{\"a\":{\"b\":1}}\n```"
        // gives "{\"a\":{\"b\":1}}", and trailing prose is dropped.
        return start >= 0 && end > start ? text[start..(end + 1)] : text;
    }

    /// <summary>Texto de la propiedad; números y booleanos como texto; null si falta o es null.</summary>
    public static string? GetString(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
            return null;
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
            _ => null,
        };
    }

    /// <summary>Número de la propiedad (también si viene como texto); null si falta o no es un número.</summary>
    public static decimal? GetDecimal(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
            return null;
        if (value.ValueKind == JsonValueKind.Number)
            return value.TryGetDecimal(out var number) ? number : null;
        return value.ValueKind == JsonValueKind.String
               && decimal.TryParse(value.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>Booleano de la propiedad (también "true"/"false" como texto); si no, <paramref name="defaultValue"/>.</summary>
    public static bool GetBool(JsonElement element, string name, bool defaultValue = false)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
            return defaultValue;
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(value.GetString(), out var parsed) => parsed,
            _ => defaultValue,
        };
    }

    /// <summary>Los textos no vacíos de una propiedad array; lista vacía si falta.</summary>
    public static List<string> GetStringArray(JsonElement element, string name)
    {
        var list = new List<string>();
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.Array)
            return list;
        foreach (var item in value.EnumerateArray())
        {
            // Non-string and blank items are skipped, so the list can be shorter than the array.
            // Kept strings are not trimmed.
            if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                list.Add(item.GetString()!);
        }
        return list;
    }
}
