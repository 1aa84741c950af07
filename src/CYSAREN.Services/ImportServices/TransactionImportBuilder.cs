/*
 * Turns parsed CSV rows into transactions, producing one result per row that carries either a
 * transaction or an error message. BuildAsync maps header positions to import fields once. For
 * each row it extracts values by position, then checks ticker, date, asset lookup, quantity, type
 * and price in that order, stopping at the first failure. Amounts are read using the mapping's
 * decimal separator, and blank optional amounts become zero. Assets come from the shared
 * AssetSearchService instance, whose LastError supplies the lookup failure text.
 */
using System.Globalization;
using CYSAREN.Core.Import;
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;
using CYSAREN.Services.AssetServices;

namespace CYSAREN.Services.ImportServices;

/// <summary>
/// Converts <see cref="CsvParseResult"/> rows into validated <see cref="Transaction"/> objects,
/// resolving each ticker into an <see cref="Asset"/> through the asset search service.
/// </summary>
public sealed class TransactionImportBuilder
{
	/// <summary>
	/// Results keep the CSV row order, and row numbers start at 1. An exception thrown while
	/// building one row becomes that row's Error, so the remaining rows are still processed.
	/// </summary>
	public async Task<List<ImportRowResult>> BuildAsync(CsvParseResult csv, ImportColumnMapping mapping, string portfolioCurrency)
	{
		ArgumentNullException.ThrowIfNull(csv);
		ArgumentNullException.ThrowIfNull(mapping);

		List<ImportRowResult> results = new();
		Dictionary<int, ImportField> fieldByIndex = BuildFieldIndex(csv.Headers, mapping);

		for (int r = 0; r < csv.Rows.Count; r++)
		{
			// Created before the try so that a row which throws still reports its row number.
			ImportRowResult result = new() { RowNumber = r + 1 };

			try
			{
				result = await BuildRowAsync(csv.Rows[r], fieldByIndex, mapping, portfolioCurrency, r + 1);
			}
			catch (Exception ex)
			{
				result.Error = ex.Message;
			}

			results.Add(result);
		}

		return results;
	}

	private static async Task<ImportRowResult> BuildRowAsync(List<string> row, Dictionary<int, ImportField> fieldByIndex, ImportColumnMapping mapping, string portfolioCurrency, int rowNumber)
	{
		ImportRowResult result = new() { RowNumber = rowNumber };
		Dictionary<ImportField, string> values = ExtractValues(row, fieldByIndex);

		if (!values.TryGetValue(ImportField.Ticker, out string? ticker) || string.IsNullOrWhiteSpace(ticker))
		{
			result.Error = "Fila sin ticker/símbolo — no se puede identificar el activo.";
			return result;
		}

		// The date must match mapping.DateFormat exactly under the invariant culture; any other
		// layout or a missing date column rejects the row.
		if (!values.TryGetValue(ImportField.Date, out string? dateText) || !DateTime.TryParseExact(dateText, mapping.DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
		{
			result.Error = $"Fecha no reconocida ('{values.GetValueOrDefault(ImportField.Date)}'), formato esperado: {mapping.DateFormat}.";
			return result;
		}

		// The lookup runs only after the ticker and date checks pass, so rows with a bad date
		// never reach the asset service.
		Asset? asset = await AssetSearchService.Instance.CreateAssetAsync(ticker, null, null, null);
		if (asset is null)
		{
			result.Error = "No se pudo identificar el activo '" + ticker + "': " + AssetSearchService.Instance.LastError;
			return result;
		}

		decimal quantity = ParseDecimal(values, ImportField.Quantity, mapping);
		if (quantity <= 0)
		{
			result.Error = "Cantidad no válida ('" + values.GetValueOrDefault(ImportField.Quantity) + "').";
			return result;
		}

		// A missing type column defaults to "buy", and a blank type cell is also treated as a
		// purchase.
		if (ParseTransactionType(values.GetValueOrDefault(ImportField.TransactionType, "buy")) is not TransactionType type)
		{
			result.Error = "Tipo de operación no reconocido ('" + values.GetValueOrDefault(ImportField.TransactionType) + "').";
			return result;
		}

		decimal price = ParseDecimal(values, ImportField.Price, mapping);
		if (price <= 0)
		{
			result.Error = "Precio no válido ('" + values.GetValueOrDefault(ImportField.Price) + "').";
			return result;
		}

		// For dividends the gross amount is quantity times price, so 10 units at 0.5 give 5. A
		// blank currency cell falls back to the asset's currency.
		result.Transaction = new Transaction
		{
			Asset = asset,
			Type = type,
			Date = date,
			Quantity = quantity,
			Price = price,
			GrossDividend = type == TransactionType.Dividend ? quantity * price : 0m,
			Commission = ParseDecimal(values, ImportField.Commission, mapping),
			MarketFees = ParseDecimal(values, ImportField.MarketFees, mapping),
			CurrencyExchangeFee = ParseDecimal(values, ImportField.CurrencyExchangeFee, mapping),
			OtherFees = ParseDecimal(values, ImportField.OtherFees, mapping),
			Taxes = ParseDecimal(values, ImportField.Taxes, mapping),
			Currency = string.IsNullOrWhiteSpace(values.GetValueOrDefault(ImportField.Currency)) ? asset.Currency : values[ImportField.Currency],
			PortfolioCurrency = portfolioCurrency,
			ExchangeRate = 1m,
			Broker = values.GetValueOrDefault(ImportField.Broker, string.Empty),
			Account = values.GetValueOrDefault(ImportField.Account, string.Empty),
			Notes = values.GetValueOrDefault(ImportField.Notes, string.Empty)
		};

		return result;
	}

	/// <summary>
	/// Headers are looked up in ColumnMap. Unmapped and Ignore columns are dropped, so their cells
	/// are never read.
	/// </summary>
	private static Dictionary<int, ImportField> BuildFieldIndex(List<string> headers, ImportColumnMapping mapping)
	{
		Dictionary<int, ImportField> index = new();
		for (int i = 0; i < headers.Count; i++)
		{
			if (mapping.ColumnMap.TryGetValue(headers[i], out ImportField field) && field != ImportField.Ignore)
			{
				index[i] = field;
			}
		}

		return index;
	}

	private static Dictionary<ImportField, string> ExtractValues(List<string> row, Dictionary<int, ImportField> fieldByIndex)
	{
		Dictionary<ImportField, string> values = new();
		// If two columns map to the same field, the later column overwrites the earlier one. Cells
		// beyond the mapped positions are skipped.
		for (int i = 0; i < row.Count; i++)
		{
			if (fieldByIndex.TryGetValue(i, out ImportField field))
			{
				values[field] = row[i];
			}
		}

		return values;
	}

	private static decimal ParseDecimal(Dictionary<ImportField, string> values, ImportField field, ImportColumnMapping mapping)
	{
		if (!values.TryGetValue(field, out string? text) || string.IsNullOrWhiteSpace(text))
		{
			return 0m;
		}

		string cleaned = text.Trim();
		// With a comma separator, "1.234,56" loses its dots and becomes "1234.56". Otherwise
		// "1,234.56" loses its commas. Text that still fails to parse yields 0, which the quantity
		// and price checks reject.
		cleaned = mapping.DecimalSeparator == ","
			? cleaned.Replace(".", "", StringComparison.Ordinal).Replace(",", ".", StringComparison.Ordinal)
			: cleaned.Replace(",", "", StringComparison.Ordinal);

		return decimal.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal value) ? value : 0m;
	}

	private static TransactionType? ParseTransactionType(string text)
	{
		// Matching is by substring and in this order, so text containing both "buy" and "sell"
		// gives Buy. Unrecognised non-empty text returns null.
		text = text.Trim().ToLowerInvariant();

		if (text.Contains("compra", StringComparison.Ordinal) || text.Contains("buy", StringComparison.Ordinal))
			return TransactionType.Buy;
		if (text.Contains("venta", StringComparison.Ordinal) || text.Contains("sell", StringComparison.Ordinal))
			return TransactionType.Sell;
		if (text.Contains("dividend", StringComparison.Ordinal))
			return TransactionType.Dividend;
		if (text.Contains("interes", StringComparison.Ordinal) || text.Contains("interés", StringComparison.Ordinal) || text.Contains("interest", StringComparison.Ordinal))
			return TransactionType.Interest;

		// Una celda vacía es una compra, como cuando no hay columna de tipo
		return text.Length == 0 ? TransactionType.Buy : null;
	}
}
