/*
 * Suggests which import field each CSV header stands for by matching it against Spanish, English
 * and German synonyms. Suggest passes every header to SuggestField. SuggestField first looks for
 * an exact match on normalized text, then for a header that contains a synonym, and otherwise
 * returns Ignore. Fields are tried in the dictionary's enumeration order, and the first field that
 * fits wins.
 */
using CYSAREN.Domain.Enums;

namespace CYSAREN.Core.Import;

public static class ImportColumnMappingSuggester
{
    /// <summary>
    /// Normalize does not remove accents, so accented and plain spellings are both listed.
    /// </summary>
    private static readonly Dictionary<ImportField, string[]> Synonyms = new()
    {
        [ImportField.Date] = new[] { "fecha", "fecha operacion", "fecha operación", "fecha valor", "date", "trade date", "datum" },
        [ImportField.TransactionType] = new[] { "tipo", "tipo operacion", "tipo operación", "operacion", "operación", "type", "transaction type", "typ", "art" },
        [ImportField.Ticker] = new[] { "ticker", "simbolo", "símbolo", "codigo", "código", "isin", "valor", "symbol", "wertpapier", "wkn" },
        [ImportField.Name] = new[] { "nombre", "descripcion", "descripción", "activo", "name", "description", "bezeichnung" },
        [ImportField.Quantity] = new[] { "cantidad", "titulos", "títulos", "numero titulos", "número títulos", "acciones", "quantity", "shares", "units", "stuck", "stück", "anzahl" },
        [ImportField.Price] = new[] { "precio", "precio unitario", "cotizacion", "cotización", "price", "unit price", "kurs", "preis" },
        [ImportField.Commission] = new[] { "comision", "comisión", "comisiones", "commission", "fee", "provision", "provisión" },
        [ImportField.MarketFees] = new[] { "canon", "canones", "cánones", "gastos mercado", "market fee", "exchange fee", "borsengebuhr" },
        [ImportField.CurrencyExchangeFee] = new[] { "cambio divisa", "tipo cambio", "currency exchange", "fx fee", "wahrungsgebuhr" },
        [ImportField.OtherFees] = new[] { "otros gastos", "gastos adicionales", "other fees", "sonstige gebuhren" },
        [ImportField.Taxes] = new[] { "impuestos", "retencion", "retención", "irpf", "taxes", "withholding", "steuer" },
        [ImportField.Currency] = new[] { "divisa", "moneda", "currency", "wahrung", "währung" },
        [ImportField.Broker] = new[] { "broker", "entidad", "banco", "bank" },
        [ImportField.Account] = new[] { "cuenta", "account", "konto" },
        [ImportField.Notes] = new[] { "notas", "observaciones", "notes", "comment", "bemerkung" }
    };

    public static Dictionary<string, ImportField> Suggest(IReadOnlyList<string> headers)
    {
        ArgumentNullException.ThrowIfNull(headers);

        // Keys ignore case, so headers that differ only in case share one entry, and the later
        // header's suggestion overwrites the earlier one.
        var result = new Dictionary<string, ImportField>(StringComparer.OrdinalIgnoreCase);

        foreach (var header in headers)
        {
            result[header] = SuggestField(header);
        }

        return result;
    }

    private static ImportField SuggestField(string header)
    {
        var normalized = Normalize(header);

        foreach (var (field, names) in Synonyms)
        {
            // The exact pass runs first, so "tipo cambio" maps to CurrencyExchangeFee instead of
            // reaching the substring pass, where "tipo" would match TransactionType.
            if (names.Any(n => normalized == Normalize(n)))
            {
                return field;
            }
        }

        foreach (var (field, names) in Synonyms)
        {
            // The substring pass matches any header that contains a synonym, for example "precio
            // total" through "precio".
            if (names.Any(n => normalized.Contains(Normalize(n))))
            {
                return field;
            }
        }

        return ImportField.Ignore;
    }

    private static string Normalize(string text)
    {
        // Underscores and hyphens become spaces, so "trade_date" and "Trade-Date" both become
        // "trade date"; accents and inner spacing are kept.
        return text
            .Trim()
            .ToLowerInvariant()
            .Replace("_", " ")
            .Replace("-", " ");
    }
}
