/*
 * Runs the import pipeline end to end. CsvParser splits the text, ImportColumnMappingSuggester
 * maps the headers, and TransactionImportBuilder.BuildAsync turns each data row into either a
 * transaction or an error message. The builder looks up each asset through the market-data
 * services and takes the portfolio currency as an argument. The "Services" collection keeps this
 * class from running in parallel with the other classes that use those shared services.
 */
using CYSAREN.Core.Import;
using CYSAREN.Domain.Enums;
using CYSAREN.Services.ImportServices;
using Xunit;

namespace CYSAREN.Tests;

// Importación de operaciones: CSV → mapeo sugerido → transacciones con sus activos (stand-in de Yahoo).
[Collection("Services")]
public class ImportTests
{
    [Fact]
    public async Task CsvWithSuggestedMapping_BuildsTransactions_BadRowsCarryTheirError()
    {
        var csv = CsvParser.Parse(
            "Fecha;Tipo;Símbolo;Cantidad;Precio;Comisión;Divisa;Notas\n" +
            "02/01/2025;Compra;AAPL;10;150,25;1,50;USD;primera\n" +
            "03/02/2025;Venta;spy;2;500;0;USD;\n" +
            "07/03/2025;Dividendo;BTC-USD;2;1.234,5;0;USD;\n" +
            "32/01/2025;Compra;AAPL;1;1;0;USD;\n" +
            "04/01/2025;Compra;;1;1;0;USD;\n" +
            "05/01/2025;Compra;MSFT;abc;1;0;USD;\n" +
            "06/01/2025;Compra;NOEXISTE;1;1;0;USD;\n" +
            "08/03/2025;Split;AAPL;2;1;0;USD;\n" +
            "09/03/2025;Compra;AAPL;1;;0;USD;\n" +
            "10/03/2025;Compra;MSFT;1;400;0;;\n");
        var mapping = new ImportColumnMapping { ColumnMap = ImportColumnMappingSuggester.Suggest(csv.Headers) };

        // "EUR" becomes each transaction's PortfolioCurrency, while the row's own currency is kept
        // separately.
        var rows = await new TransactionImportBuilder().BuildAsync(csv, mapping, "EUR");

        // RowNumber counts data rows from one, and failing rows stay in the result in input order,
        // so rows[i] is row i + 1.
        Assert.Equal([1, 2, 3, 10], rows.Where(r => r.IsValid).Select(r => r.RowNumber));
        var (buy, sell, dividend) = (rows[0].Transaction!, rows[1].Transaction!, rows[2].Transaction!);
        // Dates are read day first and decimals use a comma, so "150,25" becomes 150.25 and "1,50"
        // becomes 1.5. The asset's metadata is filled in from the lookup.
        Assert.Equal((TransactionType.Buy, 10m, 150.25m, 1.5m, "primera", "EUR"),
            (buy.Type, buy.Quantity, buy.Price, buy.Commission, buy.Notes, buy.PortfolioCurrency));
        Assert.Equal(("AAPL", "Apple Inc.", AssetType.Stock, "US0378331005"), (buy.Asset.Ticker, buy.Asset.Name, buy.Asset.Type, buy.Asset.Isin));
        // The lower-case ticker is stored in upper case.
        Assert.Equal((TransactionType.Sell, "SPY", AssetType.ETF), (sell.Type, sell.Asset.Ticker, sell.Asset.Type));
        // For a dividend row, quantity × price becomes GrossDividend: "1.234,5" reads as 1234.5,
        // and 2 × 1234.5 = 2469. The buy keeps GrossDividend at zero.
        Assert.Equal((TransactionType.Dividend, 2469m, 0m, AssetType.Crypto), (dividend.Type, dividend.GrossDividend, buy.GrossDividend, dividend.Asset.Type));

        // Day 32 fails date parsing.
        Assert.StartsWith("Fecha no reconocida ('32/01/2025')", rows[3].Error);
        Assert.StartsWith("Fila sin ticker", rows[4].Error);
        Assert.Equal("Cantidad no válida ('abc').", rows[5].Error);
        Assert.StartsWith("No se pudo identificar el activo 'NOEXISTE': ", rows[6].Error);
        Assert.Equal("Tipo de operación no reconocido ('Split').", rows[7].Error);
        Assert.Equal("Precio no válido ('').", rows[8].Error);
        // With an empty currency cell, Currency comes from the asset.
        Assert.Equal("USD", rows[9].Transaction!.Currency); // divisa vacía: la del activo
    }
}
