/*
 * Builds one A4 PDF for a portfolio with QuestPDF. Generate matches sales to their buy lots,
 * applies the fiscal-year and asset-type filters, and selects dividend and interest transactions.
 * It then declares a page whose header, content and footer are filled by the Build* helpers.
 * BuildContent picks the sections from two things: whether a fiscal year was given and whether an
 * asset filter is active. Money amounts are multiplied by the ownership fraction when they are
 * drawn, while quantities and unit prices are not. Every visible text goes through
 * LocalizationService.Instance.T, so the active language is whatever is in effect while the layout
 * lambdas run.
 */
using CYSAREN.Core.Analytics;
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using CYSAREN.Services.Accounts;

namespace CYSAREN.Services.ReportServices;

/// <summary>
/// Holds no instance state: every helper is static and receives all its data as arguments, so one
/// instance can generate any number of reports.
/// </summary>
public sealed class PortfolioReportService
{
    /// <summary>
    /// The static constructor sets QuestPDF's process-wide license type before the first member of
    /// this class is used, so every Generate call builds its document with the license already set.
    /// </summary>
    static PortfolioReportService()
    {
        QuestPDF.Settings.License = LicenseType.Community;
    }

    /// <summary>
    /// Genera el informe PDF de la cartera. Sin ejercicio es el informe de patrimonio; con
    /// ejercicio es el informe fiscal, que añade el resumen fiscal de las ventas de ese año y,
    /// cuando hay posiciones al cierre del ejercicio, la sección del Modelo 720.
    /// </summary>
    /// <param name="historicalYearEndPositions">Posiciones valoradas al cierre del ejercicio fiscal.
    /// Se muestran como patrimonio cuando el ejercicio no es el año en curso y se usan para el
    /// Modelo 720.</param>
    /// <param name="ownershipFraction">Fracción de titularidad a la que se escalan los importes del
    /// informe. Las cantidades de cada activo no se escalan.</param>
    /// <param name="ownerLabel">Nombre del titular al que se atribuye el informe; se muestra en la
    /// cabecera y limita la sección de titulares a ese usuario.</param>
    /// <param name="titularUsers">Usuarios con los que se resuelven los titulares. Si es null se usan
    /// los de <see cref="CYSAREN.Services.Accounts.AppAccountServices.Account"/>.</param>
    /// <param name="assetTypeFilter">Tipos de activo a incluir en las operaciones, los dividendos y los
    /// intereses. Si se rellena, se omiten las secciones de patrimonio y del Modelo 720.</param>
    /// <param name="language">Idioma de los textos del documento; con null se usa el idioma activo.</param>
    public void Generate(
        Portfolio portfolio,
        PerformanceResult result,
        IReadOnlyList<PortfolioPosition> positions,
        IReadOnlyList<Transaction> filteredTransactions,
        string filterDescription,
        string outputPath,
        int? fiscalYear = null,
        IReadOnlyList<PortfolioPosition>? historicalYearEndPositions = null,
        decimal ownershipFraction = 1m,
        string? ownerLabel = null,
        IReadOnlyList<User>? titularUsers = null,
        IReadOnlySet<AssetType>? assetTypeFilter = null,
        Settings.AppLanguage? language = null)
    {
        // Only these five arguments are checked. The optional ones fall back to their defaults or
        // to null further down, and filterDescription is only ever used as a string.Format
        // argument.
        ArgumentNullException.ThrowIfNull(portfolio);
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(filteredTransactions);
        ArgumentNullException.ThrowIfNull(outputPath);

        // Si se especifica un idioma, los textos del documento usan ese idioma aunque el
        // usuario actual tenga configurado otro. Con null se mantiene el idioma activo.
        using IDisposable? languageScope = language.HasValue
            ? Settings.LocalizationService.UseLanguage(language.Value) : null;

        // With a fiscal year, matching runs over all of the portfolio's transactions rather than
        // the caller's filtered list, so buys from earlier years still supply the cost basis for
        // that year's sales. Without a fiscal year, only the filtered transactions are matched.
        // Corporate actions are passed in both cases.
        var lotMatches = Core.Analytics.TaxLotMatcher.Match(fiscalYear.HasValue ? portfolio.Transactions : filteredTransactions, portfolio.CorporateActions);

        if (fiscalYear.HasValue)
        {
            // Only the sell date decides the year, so a lot bought in one year and sold in the
            // fiscal year is kept. A match sold in the following January is dropped even if it was
            // bought in the fiscal year.
            lotMatches = lotMatches.Where(m => m.SellDate.Year == fiscalYear.Value).ToList();
        }

        // Nothing is assigned from this call, so its effect must land on the match objects in the
        // list; LossDisallowed is read from them later. It runs after the year filter but before
        // the asset filter, and it always receives the full transaction list, so repurchases
        // outside the caller's filter still count.
        Core.Analytics.TaxLotMatcher.ApplyTwoMonthRule(lotMatches, portfolio.Transactions);

        if (assetTypeFilter != null)
        {
            // The asset-type filter comes last, so it narrows only what is displayed and summed,
            // not the matching or the two-month check above.
            lotMatches = lotMatches.Where(m => assetTypeFilter.Contains(m.Asset.Type)).ToList();
        }

        // Dividends are always taken from the caller's filtered list, even in fiscal mode, so
        // limiting them to the fiscal year depends on that filter. Entries without an asset are
        // skipped, and sorting by date gives the row order of the dividends table.
        var dividendTransactions = filteredTransactions
            .Where(t => t.Type == TransactionType.Dividend
                        && t.Asset != null
                        && (assetTypeFilter == null || assetTypeFilter.Contains(t.Asset.Type)))
            .OrderBy(t => t.Date)
            .ToList();

        // Interest is selected like dividends but is never listed row by row; it only feeds the
        // interest figure of the fiscal summary.
        var interestTransactions = filteredTransactions
            .Where(t => t.Type == TransactionType.Interest
                        && t.Asset != null
                        && (assetTypeFilter == null || assetTypeFilter.Contains(t.Asset.Type)))
            .OrderBy(t => t.Date)
            .ToList();

        // A single page definition is enough, because QuestPDF flows the content across as many
        // physical pages as it needs and repeats the header and footer on each one.
        QuestPDF.Fluent.Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.MarginLeft(2f, Unit.Centimetre);
                page.MarginRight(2f, Unit.Centimetre);
                page.MarginTop(1.8f, Unit.Centimetre);
                page.MarginBottom(1.8f, Unit.Centimetre);
                // 9 pt applies to every text that does not set its own size, such as the filter
                // label and the DataRow cells.
                page.DefaultTextStyle(x => x.FontSize(9));

                page.Header().Element(header =>
                    BuildHeader(header, portfolio, ownerLabel, ownershipFraction));

                // The content builder only needs to know whether an asset filter exists, so the
                // set itself is reduced to a bool here.
                page.Content().Element(content =>
                    BuildContent(
                        content,
                        portfolio,
                        result,
                        positions,
                        lotMatches,
                        dividendTransactions,
                        interestTransactions,
                        filterDescription,
                        fiscalYear,
                        historicalYearEndPositions,
                        ownershipFraction,
                        ownerLabel,
                        titularUsers,
                        assetTypeFilter != null));

                page.Footer().Element(footer =>
                    BuildFooter(footer));
            });
        })
        .GeneratePdf(outputPath);
    }

    /// <summary>
    /// A report counts as individual only when an owner label is given and the fraction is not 1. A
    /// label passed with fraction 1 is therefore not shown here, although BuildTitulares still uses
    /// it to filter. For example, label plus fraction 0.5 prints the owner with "50.00".
    /// </summary>
    private static void BuildHeader(IContainer container, Portfolio portfolio, string? ownerLabel, decimal ownershipFraction)
    {
        bool isIndividualReport = !string.IsNullOrWhiteSpace(ownerLabel) && ownershipFraction != 1m;

        container.Column(column =>
        {
            column.Item().Row(row =>
            {
                row.RelativeItem().Column(inner =>
                {
                    // Both brand lines are fixed strings and are not passed through localization,
                    // unlike every other text in the document.
                    inner.Item().Text("NORDALIA INVESTOR SUITE")
                        .FontSize(16).Bold().FontColor(Colors.Blue.Darken3);

                    inner.Item().Text("Professional Investment Platform")
                        .FontSize(8).FontColor(Colors.Grey.Darken1);
                });

                // The right block is fixed at 220 points wide, and the brand block on the left
                // takes whatever width remains.
                row.ConstantItem(220).Column(inner =>
                {
                    inner.Item().AlignRight()
                        .Text(string.Format(Settings.LocalizationService.Instance.T("Fiscalidad.PortfolioName"), portfolio.Name))
                        .FontSize(10).Bold();

                    if (isIndividualReport)
                        inner.Item().AlignRight()
                            .Text(string.Format(Settings.LocalizationService.Instance.T("PortfolioReport.Header.IndividualReport"), ownerLabel, $"{ownershipFraction * 100m:N2}"))
                            .FontSize(9).Bold().FontColor(Colors.Blue.Darken2);

                    // DateTime.Now is read twice, once for the date and once for the time, and
                    // both are shown in local time.
                    inner.Item().AlignRight()
                        .Text(string.Format(Settings.LocalizationService.Instance.T("PortfolioReport.Header.GeneratedOn"), $"{DateTime.Now:dd/MM/yyyy}", $"{DateTime.Now:HH:mm}"))
                        .FontSize(8).FontColor(Colors.Grey.Darken1);
                });
            });

            // This item holds no text. Its padding and bottom border draw the blue rule that
            // separates the header from the content.
            column.Item()
                .PaddingTop(6)
                .BorderBottom(1.5f)
                .BorderColor(Colors.Blue.Darken3)
                .PaddingBottom(6);
        });
    }

    /// <summary>
    /// The sections are added in a fixed order: title, filter label, optional ownership disclaimer,
    /// owners, fiscal summary or performance summary, sales, dividends, and finally net worth and
    /// Modelo 720 when no asset filter is active.
    /// </summary>
    private static void BuildContent(
        IContainer container,
        Portfolio portfolio,
        PerformanceResult result,
        IReadOnlyList<PortfolioPosition> positions,
        List<RealizedLotMatch> lotMatches,
        List<Transaction> dividends,
        List<Transaction> interests,
        string filterDescription,
        int? fiscalYear,
        IReadOnlyList<PortfolioPosition>? historicalYearEndPositions,
        decimal ownershipFraction = 1m,
        string? ownerLabel = null,
        IReadOnlyList<User>? titularUsers = null,
        bool isAssetTypeFiltered = false)
    {
        bool isFiscalMode = fiscalYear.HasValue;

        container.PaddingTop(15).Column(column =>
        {
            column.Spacing(16);

            column.Item().Text(isFiscalMode
                ? string.Format(Settings.LocalizationService.Instance.T("PortfolioReport.FiscalTitle"), fiscalYear)
                : Settings.LocalizationService.Instance.T("PortfolioReport.PortfolioTitle"))
                .FontSize(18).Bold();

            column.Item().Text(string.Format(Settings.LocalizationService.Instance.T("PortfolioReport.FilterLabel"), filterDescription))
                .FontSize(9).FontColor(Colors.Grey.Darken2);

            // The disclaimer appears for any fraction other than 1, including values above 1, and
            // shows it as a percentage; 0.25 prints "25.00".
            if (ownershipFraction != 1m)
                column.Item().Text(string.Format(Settings.LocalizationService.Instance.T("PortfolioReport.OwnershipDisclaimer"), $"{ownershipFraction * 100m:N2}"))
                    .FontSize(8).Italic().FontColor(Colors.Grey.Darken2);

            // BuildTitulares can return without drawing anything, which leaves this item empty.
            column.Item().Element(c => BuildTitulares(c, portfolio, ownerLabel, titularUsers));

            if (isFiscalMode)
            {
                // Rights sales are chosen by the year of the corporate action's date. fiscalYear
                // has a value in this branch because isFiscalMode is true.
                var rightsSaleActions = portfolio.CorporateActions
                    .Where(a => a.HasRightsSale && a.Date.Year == fiscalYear!.Value)
                    .ToList();
                column.Item().Element(c => BuildResumenFiscal(c, lotMatches, dividends, interests, ownershipFraction, rightsSaleActions));
            }
            else
            {
                column.Item().Element(c => BuildResumen(c, result, ownershipFraction));
            }

            // The sales and dividends tables are drawn in both modes. Without a fiscal year, the
            // matches come only from the caller's filtered transactions.
            column.Item().Element(c => BuildOperacionesTable(c, lotMatches, ownershipFraction));
            column.Item().Element(c => BuildDividendosTable(c, dividends, ownershipFraction));

            // With an asset-type filter, the net-worth and Modelo 720 sections are skipped
            // entirely, because the positions and year-end figures are not filtered by type.
            if (!isAssetTypeFiltered)
            {
                // The live positions are used outside fiscal mode and when the fiscal year is the
                // current calendar year. A report for an earlier year uses the year-end positions,
                // or only a note when there are none.
                if (!isFiscalMode || fiscalYear!.Value == DateTime.Now.Year)
                {
                    column.Item().Element(c => BuildPatrimonioTable(c, positions, ownershipFraction));
                }
                else if (historicalYearEndPositions != null && historicalYearEndPositions.Count > 0)
                {
                    // Passing fiscalYear makes the section title name that year's year end instead
                    // of today's date.
                    column.Item().Element(c => BuildPatrimonioTable(c, historicalYearEndPositions, ownershipFraction, fiscalYear));
                    column.Item().Text(string.Format(Settings.LocalizationService.Instance.T("PortfolioReport.Patrimonio.ValuedAtYearEndNote"), fiscalYear))
                        .FontSize(7).Italic().FontColor(Colors.Grey.Darken1);
                }
                else
                {
                    // With no year-end valuation available, the section keeps its title and shows
                    // only a note, so the reader sees that the net worth was not computed rather
                    // than finding the section missing.
                    column.Item().Column(patrimonioColumn =>
                    {
                        SectionTitle(patrimonioColumn, string.Format(Settings.LocalizationService.Instance.T("PortfolioReport.Patrimonio.SectionTitleAtYearEnd"), fiscalYear));
                        patrimonioColumn.Item().Text(string.Format(Settings.LocalizationService.Instance.T("PortfolioReport.Patrimonio.NoHistoricalPriceNote"), fiscalYear))
                            .FontSize(8).Italic().FontColor(Colors.Grey.Darken1);
                    });
                }

                if (isFiscalMode && fiscalYear.HasValue && historicalYearEndPositions != null && historicalYearEndPositions.Count > 0)
                {
                    // Modelo 720 is only built when year-end positions exist. The valuation date
                    // is 31 December of the fiscal year, and the manual foreign-asset entries are
                    // added to the broker positions.
                    var modelo720Result = Modelo720Calculator.BuildReport(portfolio.Transactions, historicalYearEndPositions, new DateTime(fiscalYear.Value, 12, 31), portfolio.ForeignAssetManualEntries, null);
                    // Inside the section, the fraction only decides whether the co-ownership note
                    // is shown; the amounts are printed as the calculator returns them.
                    column.Item().Element(c => BuildModelo720Section(c, modelo720Result, ownershipFraction));
                }
            }
        });
    }

    /// <summary>
    /// The figures are computed by FiscalSummaryCalculator, which receives the fraction, so no
    /// scaling is applied in this method.
    /// </summary>
    private static void BuildResumenFiscal(
        IContainer container,
        List<RealizedLotMatch> lotMatches,
        List<Transaction> dividends,
        List<Transaction> interests,
        decimal ownershipFraction = 1m,
        List<CorporateAction>? rightsSaleActions = null)
    {
        var summary = FiscalSummaryCalculator.Calculate(lotMatches, dividends, interests, ownershipFraction, rightsSaleActions);

        decimal gains = summary.Gains;
        decimal losses = summary.DeductibleLosses;
        decimal disallowedLosses = summary.DisallowedLosses;
        decimal netPatrimonial = summary.NetPatrimonial;
        decimal grossDividends = summary.GrossDividends;
        decimal netDividends = summary.NetDividends;
        decimal foreignWithholding = summary.ForeignWithholding;
        decimal grossInterest = summary.GrossInterest;
        decimal rightsSaleGains = summary.RightsSaleGains;

        container.Column(column =>
        {
            SectionTitle(column, Settings.LocalizationService.Instance.T("PortfolioReport.FiscalSummary.SectionTitle"));

            // The table has three equal columns holding two header-and-value pairs: gains, losses
            // and net first, then gross dividends, net dividends and interest.
            column.Item().Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn();
                    columns.RelativeColumn();
                    columns.RelativeColumn();
                });

                DarkHeaderRow(table, (Settings.LocalizationService.Instance.T("Fiscalidad.Card.GainsTitle"), true), (Settings.LocalizationService.Instance.T("PortfolioReport.FiscalSummary.Losses"), true), (Settings.LocalizationService.Instance.T("Fiscalidad.Card.NetTitle"), true));
                table.Cell().Element(Cell).AlignRight().Text($"{gains:N2} €").FontColor(Colors.Green.Darken1);
                table.Cell().Element(Cell).AlignRight().Text($"{losses:N2} €").FontColor(Colors.Red.Darken1);
                // A net result of exactly zero is shown in green, the same as a gain.
                var netColor = netPatrimonial >= 0 ? Colors.Green.Darken1 : Colors.Red.Darken1;
                table.Cell().Element(Cell).AlignRight().Text($"{netPatrimonial:N2} €").Bold().FontColor(netColor);

                DarkHeaderRow(table, (Settings.LocalizationService.Instance.T("PortfolioReport.FiscalSummary.GrossDividends"), true), (Settings.LocalizationService.Instance.T("Fiscalidad.Card.DividendsTitle"), true), (Settings.LocalizationService.Instance.T("PortfolioReport.FiscalSummary.Interest"), true));
                table.Cell().Element(Cell).AlignRight().Text($"{grossDividends:N2} €");
                table.Cell().Element(Cell).AlignRight().Text($"{netDividends:N2} €").Bold();
                table.Cell().Element(Cell).AlignRight().Text($"{grossInterest:N2} €");
            });

            // Each note appears only when its amount is relevant. Rights-sale and disallowed
            // amounts show when non-zero, and foreign withholding only when positive. Disallowed
            // losses are printed as an absolute value, so the sign they are stored with does not
            // matter.
            if (rightsSaleGains != 0m)
            {
                column.Item()
                    .PaddingTop(4)
                    .Text(string.Format(Settings.LocalizationService.Instance.T("PortfolioReport.FiscalSummary.RightsSaleNote"), $"{rightsSaleGains:N2}"))
                    .FontSize(7.5f)
                    .Italic()
                    .FontColor(Colors.Grey.Darken2);
            }

            if (disallowedLosses != 0m)
            {
                column.Item()
                    .PaddingTop(4)
                    .Text(string.Format(Settings.LocalizationService.Instance.T("PortfolioReport.FiscalSummary.DisallowedLossesNote"), $"{Math.Abs(disallowedLosses):N2}"))
                    .FontSize(7.5f)
                    .Italic()
                    .FontColor(Colors.Orange.Darken2);
            }

            if (foreignWithholding > 0m)
            {
                column.Item()
                    .PaddingTop(4)
                    .Text(string.Format(Settings.LocalizationService.Instance.T("PortfolioReport.FiscalSummary.ForeignWithholdingNote"), $"{foreignWithholding:N2}"))
                    .FontSize(7.5f)
                    .Italic()
                    .FontColor(Colors.Grey.Darken2);
            }
        });
    }

    /// <summary>
    /// The threshold test is strict, so a total exactly equal to DeclarationThreshold is reported
    /// as within the limit. This applies to the broker total here and to each manual category in
    /// AddCategoryTotal.
    /// </summary>
    private static void BuildModelo720Section(IContainer container, Modelo720Result result, decimal ownershipFraction = 1m)
    {
        decimal totalValue = result.TotalValue;
        bool exceedsThreshold = totalValue > Modelo720Calculator.DeclarationThreshold;

        container.Column(column =>
        {
            SectionTitle(column, Settings.LocalizationService.Instance.T("Fiscalidad.Modelo720Title"));

            // The co-ownership note is shown only for fractions below 1. A fraction above 1 gets
            // no note.
            if (ownershipFraction < 1)
            {
                column.Item().PaddingBottom(4).Text(string.Format(Settings.LocalizationService.Instance.T("PortfolioReport.Modelo720.CoOwnershipNote"), $"{ownershipFraction * 100m:N2}"))
                    .FontSize(8.5f).Bold();
            }

            column.Item().Text(Settings.LocalizationService.Instance.T("PortfolioReport.Modelo720.Disclaimer"))
                .FontSize(8).Italic().FontColor(Colors.Grey.Darken2);

            if (result.Positions.Count == 0)
            {
                column.Item().PaddingTop(6)
                    .Text(Settings.LocalizationService.Instance.T("PortfolioReport.Modelo720.NoPositions"))
                    .FontSize(9).FontColor(Colors.Grey.Darken1);
            }
            else
            {
                // Positions are grouped by broker name and ordered alphabetically. Each group gets
                // its own heading and table.
                var brokerGroups = result.Positions
                    .GroupBy(p => p.BrokerName)
                    .OrderBy(g => g.Key);

                foreach (var brokerGroup in brokerGroups)
                {
                    // The country comes from the first position in the group, and a broker with a
                    // missing or blank country shows a dash.
                    string country = string.IsNullOrWhiteSpace(brokerGroup.First().Broker?.Country) ? "—" : brokerGroup.First().Broker!.Country;

                    column.Item().PaddingTop(8)
                        .Text($"{brokerGroup.Key} ({country})").Bold().FontSize(10).FontColor(Colors.Blue.Darken2);

                    column.Item().Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(3);
                            columns.RelativeColumn(1.4f);
                            columns.RelativeColumn(1.4f);
                            columns.RelativeColumn(1.6f);
                        });

                        DarkHeaderRow(table, (Settings.LocalizationService.Instance.T("PortfolioReport.Modelo720.Col.Asset"), false), (Settings.LocalizationService.Instance.T("PortfolioView.Col.Quantity"), true), (Settings.LocalizationService.Instance.T("PortfolioReport.Modelo720.Col.PriceAtYearEnd"), true), (Settings.LocalizationService.Instance.T("PortfolioReport.Modelo720.Col.Value"), true));

                        // Within a broker, rows are sorted by ticker. The year-end price is shown
                        // with four decimals, while quantity and value use two.
                        foreach (var position in brokerGroup.OrderBy(p => p.Asset.Ticker))
                        {
                            table.Cell().Element(Cell).Text(position.Asset.Ticker + " — " + position.Asset.Name);
                            table.Cell().Element(Cell).AlignRight().Text($"{position.Quantity:N2}");
                            table.Cell().Element(Cell).AlignRight().Text($"{position.ClosingPrice:N4} €");
                            table.Cell().Element(Cell).AlignRight().Text($"{position.MarketValue:N2} €");
                        }

                        // The label spans the first three columns, so the broker subtotal lines up
                        // under the value column.
                        table.Cell().ColumnSpan(3).Element(TotalCell).Text(Settings.LocalizationService.Instance.T("PortfolioReport.Modelo720.TotalBroker"));
                        table.Cell().Element(TotalCell).AlignRight().Text($"{brokerGroup.Sum(p => p.MarketValue):N2} €").Bold();
                    });
                }

                // The overall figure is result.TotalValue from the calculator, not a sum of the
                // broker subtotals drawn above.
                column.Item().PaddingTop(10)
                    .Text(string.Format(Settings.LocalizationService.Instance.T("PortfolioReport.Modelo720.TotalForeignAssets"), $"{totalValue:N2}")).Bold().FontSize(11);

                column.Item().Text(exceedsThreshold
                        ? Settings.LocalizationService.Instance.T("PortfolioReport.Modelo720.ExceedsThresholdNote")
                        : Settings.LocalizationService.Instance.T("PortfolioReport.Modelo720.WithinThresholdNote"))
                    .FontSize(8.5f)
                    .Bold()
                    .FontColor(exceedsThreshold ? Colors.Red.Darken1 : Colors.Green.Darken1);
            }

            // The unknown-country warning is checked outside the positions branch, so it can
            // appear even when the section shows no positions.
            if (result.BrokersWithUnknownCountry.Count > 0)
            {
                column.Item()
                    .PaddingTop(8)
                    .Text(string.Format(Settings.LocalizationService.Instance.T("PortfolioReport.Modelo720.UnknownCountryWarning"), string.Join(", ", result.BrokersWithUnknownCountry)))
                    .FontSize(8).Italic().FontColor(Colors.Orange.Darken2);
            }

            // The separator is drawn only when at least one manual category has entries.
            // AddCategoryTotal returns early on an empty list, so only non-empty categories
            // appear.
            if (result.BankAccounts.Count > 0 || result.RealEstate.Count > 0)
            {
                column.Item().PaddingTop(10).LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten2);

                AddCategoryTotal(column, Settings.LocalizationService.Instance.T("PortfolioReport.Modelo720.Category1Title"), result.BankAccounts, ownershipFraction);
                AddCategoryTotal(column, Settings.LocalizationService.Instance.T("PortfolioReport.Modelo720.Category3Title"), result.RealEstate, ownershipFraction);
            }
        });
    }

    /// <summary>
    /// Each category is totalled from ValueEur and tested against the threshold on its own. Bank
    /// accounts and real estate can therefore differ in whether they exceed, and neither is added
    /// to the broker total.
    /// </summary>
    private static void AddCategoryTotal(ColumnDescriptor column, string title, List<ForeignAssetManualEntry> entries, decimal ownershipFraction)
    {
        if (entries.Count == 0) return;
        decimal total = entries.Sum(e => e.ValueEur);
        bool exceeds = total > Modelo720Calculator.DeclarationThreshold;

        column.Item().PaddingTop(8).Text(title).FontSize(10).Bold();
        foreach (var entry in entries)
            column.Item().Text($"  {entry.Description} ({entry.Country}): {entry.ValueEur:N2} €").FontSize(8.5f);

        // The exceeds or not-exceeds text is appended to the formatted total, so both share one
        // line and one colour: red when exceeding, green otherwise.
        column.Item().PaddingTop(2)
            .Text(string.Format(Settings.LocalizationService.Instance.T("PortfolioReport.Modelo720.CategoryTotalPrefix"), $"{total:N2}") + (exceeds ? Settings.LocalizationService.Instance.T("PortfolioReport.Modelo720.CategoryExceeds") : Settings.LocalizationService.Instance.T("Fiscalidad.Modelo720.NotExceeds")))
            .FontSize(8.5f).Bold()
            .FontColor(exceeds ? Colors.Red.Darken1 : Colors.Green.Darken1);
    }

    /// <summary>
    /// Only owners with the Owner role are listed, and each is joined to a user by UserId. Owners
    /// without a matching user are dropped, and when none remain nothing is drawn.
    /// </summary>
    private static void BuildTitulares(
        IContainer container,
        Portfolio portfolio,
        string? ownerLabel = null,
        IReadOnlyList<User>? titularUsers = null)
    {
        // Without an explicit list, users come from the current account. Callers generating for
        // another account must pass titularUsers.
        IReadOnlyList<User> users = titularUsers ?? AppAccountServices.Account.Users;
        var owners = portfolio.Owners
            .Where(o => o.Role == OwnershipRole.Owner)
            .Select(o => new { Owner = o, User = users.FirstOrDefault(u => u.Id == o.UserId) })
            .Where(x => x.User != null)
            .ToList();

        // A non-blank owner label keeps only users whose Name equals it exactly. The comparison is
        // ordinal and case-sensitive, so a label that differs in case removes every row and hides
        // the section.
        if (!string.IsNullOrWhiteSpace(ownerLabel))
            owners = owners.Where(x => x.User!.Name == ownerLabel).ToList();

        if (owners.Count == 0) return;

        container.Column(column =>
        {
            SectionTitle(column, Settings.LocalizationService.Instance.T("PortfolioReport.Titulares.SectionTitle"));

            column.Item().Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn(4);
                    columns.RelativeColumn(2);
                    columns.RelativeColumn(2);
                });

                // The plain-string overload is used here, so all three headers are left-aligned.
                DarkHeaderRow(table, Settings.LocalizationService.Instance.T("Settings.Account.NameLabel"), Settings.LocalizationService.Instance.T("PortfolioReport.Titulares.Col.TaxId"), Settings.LocalizationService.Instance.T("PortfolioReport.Titulares.Col.OwnershipPercentage"));

                foreach (var row in owners)
                {
                    // The percentage is printed as stored, with a " %" suffix. It is not scaled by
                    // the report's ownership fraction.
                    DataRow(table,
                        row.User!.Name,
                        string.IsNullOrWhiteSpace(row.User.TaxId) ? "—" : row.User.TaxId,
                        $"{row.Owner.OwnershipPercentage:N2} %");
                }
            });
        });
    }

    /// <summary>
    /// Every money figure is multiplied by the fraction. For example, MarketValue 10,000 with
    /// fraction 0.5 prints "5,000.00 €". ReturnPct is left unscaled because a percentage does not
    /// change with the share owned.
    /// </summary>
    private static void BuildResumen(IContainer container, PerformanceResult result, decimal ownershipFraction = 1m)
    {
        container.Column(column =>
        {
            SectionTitle(column, Settings.LocalizationService.Instance.T("PortfolioReport.Summary.SectionTitle"));

            column.Item().Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    // Four equal columns fit the two header rows and two data rows, which are
                    // placed cell by cell in order.
                    for (int i = 0; i < 4; i++)
                        columns.RelativeColumn();
                });

                DarkHeaderRow(table,
                    Settings.LocalizationService.Instance.T("PortfolioView.InvestedLabel"),
                    Settings.LocalizationService.Instance.T("PortfolioView.MarketValueLabel"),
                    Settings.LocalizationService.Instance.T("PortfolioView.RealizedLabel"),
                    Settings.LocalizationService.Instance.T("PortfolioView.UnrealizedLabel"));

                DataRow(table,
                    $"{result.OpenCapital * ownershipFraction:N2} €",
                    $"{result.MarketValue * ownershipFraction:N2} €",
                    $"{result.RealizedProfit * ownershipFraction:N2} €",
                    $"{result.UnrealizedProfit * ownershipFraction:N2} €");

                DarkHeaderRow(table,
                    Settings.LocalizationService.Instance.T("PortfolioView.ProfitLabel"),
                    Settings.LocalizationService.Instance.T("PortfolioView.ReturnLabel"),
                    Settings.LocalizationService.Instance.T("PortfolioView.DividendsLabel"),
                    Settings.LocalizationService.Instance.T("PortfolioView.CostsLabel"));

                DataRow(table,
                    $"{result.Profit * ownershipFraction:N2} €",
                    $"{result.ReturnPct:N2} %",
                    $"{result.NetDividends * ownershipFraction:N2} €",
                    $"{result.TotalCosts * ownershipFraction:N2} €");
            });
        });
    }

    /// <summary>
    /// Sales are grouped first by asset type, ordered by AssetTypeOrder, and then by ticker. Each
    /// ticker gets its own table of sales sorted by sell date and a subtotal, and a grand total
    /// follows all groups.
    /// </summary>
    private static void BuildOperacionesTable(IContainer container, List<RealizedLotMatch> lotMatches, decimal ownershipFraction = 1m)
    {
        container.Column(column =>
        {
            SectionTitle(column, Settings.LocalizationService.Instance.T("PortfolioReport.Operations.SectionTitle"));

            // When there are no matches, only the title and a "no sales" note are drawn, and the
            // method returns before any table or total.
            if (lotMatches.Count == 0)
            {
                column.Item().Text(Settings.LocalizationService.Instance.T("PortfolioReport.Operations.NoSales"))
                    .FontColor(Colors.Grey.Darken1).Italic();
                return;
            }

            var byType = lotMatches
                .GroupBy(m => m.Asset.Type)
                .OrderBy(g => AssetTypeOrder(g.Key));

            decimal totalCost = 0;
            decimal totalSale = 0;

            foreach (var typeGroup in byType)
            {
                column.Item().PaddingTop(10)
                    .Text(AssetTypeLabel(typeGroup.Key))
                    .FontSize(11).Bold().FontColor(Colors.Blue.Darken2);

                // Only some asset types have a tax-form hint; for the rest, AssetTypeCasillaHint
                // returns null and no line is added.
                var hint = AssetTypeCasillaHint(typeGroup.Key);
                if (hint != null)
                {
                    column.Item().Text(hint)
                        .FontSize(7.5f).Italic().FontColor(Colors.Grey.Darken1);
                }

                // Grouping is by ticker alone, so two assets with the same ticker share one table,
                // which takes its heading from the first one.
                foreach (var group in typeGroup.GroupBy(m => m.Asset.Ticker).OrderBy(g => g.Key))
                {
                    var asset = group.First().Asset;
                    // Subtotals are scaled after summing, while each row is scaled on its own. The
                    // rounded row values shown can therefore differ by a cent from the subtotal
                    // printed below them.
                    decimal groupCost = group.Sum(m => m.CostBasis) * ownershipFraction;
                    decimal groupSale = group.Sum(m => m.SaleValue) * ownershipFraction;

                    column.Item().PaddingTop(6)
                        .Text(asset.Ticker + " — " + asset.Name)
                        .FontSize(9).Bold();

                    column.Item().Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(2);  // compra
                            columns.RelativeColumn(2);  // venta
                            columns.RelativeColumn(1.4f); // cantidad
                            columns.RelativeColumn(1.6f); // precio compra
                            columns.RelativeColumn(1.6f); // precio venta
                            columns.RelativeColumn(1.8f); // coste
                            columns.RelativeColumn(1.8f); // valor venta
                            columns.RelativeColumn(1.6f); // resultado
                        });

                        DarkHeaderRow(table,
                            (Settings.LocalizationService.Instance.T("PortfolioReport.Operations.Col.BuyDate"), false),
                            (Settings.LocalizationService.Instance.T("PortfolioReport.Operations.Col.SellDate"), false),
                            (Settings.LocalizationService.Instance.T("PortfolioView.Col.Quantity"), true),
                            (Settings.LocalizationService.Instance.T("PortfolioReport.Operations.Col.BuyPrice"), true),
                            (Settings.LocalizationService.Instance.T("PortfolioReport.Operations.Col.SellPrice"), true),
                            (Settings.LocalizationService.Instance.T("PortfolioReport.Operations.Col.Cost"), true),
                            (Settings.LocalizationService.Instance.T("PortfolioReport.Operations.Col.SaleValue"), true),
                            (Settings.LocalizationService.Instance.T("MarketDividends.ResultLabel"), true));

                        foreach (var match in group.OrderBy(m => m.SellDate))
                        {
                            // The colour follows the sign of the unscaled profit, and zero counts
                            // as a gain.
                            var profitColor = match.Profit >= 0 ? Colors.Green.Darken1 : Colors.Red.Darken1;

                            table.Cell().Element(Cell).Text($"{match.BuyDate:dd/MM/yyyy}");
                            table.Cell().Element(Cell).Text($"{match.SellDate:dd/MM/yyyy}");
                            table.Cell().Element(Cell).AlignRight().Text($"{match.Quantity:N2}");
                            table.Cell().Element(Cell).AlignRight().Text($"{match.BuyUnitPrice:N4}");
                            table.Cell().Element(Cell).AlignRight().Text($"{match.SellUnitPrice:N4}");
                            table.Cell().Element(Cell).AlignRight().Text($"{match.CostBasis * ownershipFraction:N2} €");
                            table.Cell().Element(Cell).AlignRight().Text($"{match.SaleValue * ownershipFraction:N2} €");
                            // The asterisk marks a loss disallowed by the two-month rule. The note
                            // added at the end of this method explains it.
                            var disallowedMark = match.LossDisallowed ? " *" : "";
                            table.Cell().Element(Cell).AlignRight().Text($"{match.Profit * ownershipFraction:N2} €{disallowedMark}").FontColor(profitColor).Bold();
                        }

                        // The label spans the two dates, the quantity and both prices. The
                        // subtotal result is sale minus cost, so cost 1,000 and sale 1,200 print
                        // 200.00.
                        table.Cell().ColumnSpan(5).Element(TotalCell).Text(Settings.LocalizationService.Instance.T("PortfolioReport.Operations.TotalAsset"));
                        table.Cell().Element(TotalCell).AlignRight().Text($"{groupCost:N2} €").Bold();
                        table.Cell().Element(TotalCell).AlignRight().Text($"{groupSale:N2} €").Bold();
                        table.Cell().Element(TotalCell).AlignRight().Text($"{groupSale - groupCost:N2} €").Bold();
                    });

                    // The totals accumulate the already scaled subtotals, so the grand total needs
                    // no further multiplication.
                    totalCost += groupCost;
                    totalSale += groupSale;
                }
            }

            // The grand total is a separate four-column table: one wide label column followed by
            // cost, sale value and result.
            column.Item().PaddingTop(8).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn(6);
                    columns.RelativeColumn(1.8f);
                    columns.RelativeColumn(1.8f);
                    columns.RelativeColumn(1.6f);
                });

                table.Cell().ColumnSpan(1).Element(TotalCell).Text(Settings.LocalizationService.Instance.T("PortfolioReport.Operations.GrandTotal")).Bold();
                table.Cell().Element(TotalCell).AlignRight().Text($"{totalCost:N2} €").Bold();
                table.Cell().Element(TotalCell).AlignRight().Text($"{totalSale:N2} €").Bold();
                table.Cell().Element(TotalCell).AlignRight().Text($"{totalSale - totalCost:N2} €").Bold();
            });

            // The footnote appears only if at least one displayed match carries the disallowed
            // flag.
            if (lotMatches.Any(m => m.LossDisallowed))
            {
                column.Item().PaddingTop(6).Text(Settings.LocalizationService.Instance.T("PortfolioReport.Operations.DisallowedLossNote"))
                    .FontSize(7.5f).Italic().FontColor(Colors.Orange.Darken2);
            }
        });
    }

    /// <summary>
    /// Each amount is scaled per row, and the totals add the scaled values. With no dividends, only
    /// the title and a note are drawn.
    /// </summary>
    private static void BuildDividendosTable(IContainer container, List<Transaction> dividends, decimal ownershipFraction = 1m)
    {
        container.Column(column =>
        {
            SectionTitle(column, Settings.LocalizationService.Instance.T("PortfolioView.DividendsLabel"));

            if (dividends.Count == 0)
            {
                column.Item().Text(Settings.LocalizationService.Instance.T("PortfolioReport.Dividends.NoDividends"))
                    .FontColor(Colors.Grey.Darken1).Italic();
                return;
            }

            column.Item().Text(Settings.LocalizationService.Instance.T("PortfolioReport.Casilla.Dividends"))
                .FontSize(7.5f).Italic().FontColor(Colors.Grey.Darken1);

            column.Item().Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn(1.6f);
                    columns.RelativeColumn(3);
                    columns.RelativeColumn(1.6f);
                    columns.RelativeColumn(1.6f);
                    columns.RelativeColumn(1.6f);
                    columns.RelativeColumn(1.6f);
                });

                DarkHeaderRow(table,
                    (Settings.LocalizationService.Instance.T("TransactionView.Col.Date"), false), (Settings.LocalizationService.Instance.T("PortfolioView.SecurityLabel"), false),
                    (Settings.LocalizationService.Instance.T("PortfolioReport.Dividends.Col.Gross"), true), (Settings.LocalizationService.Instance.T("PortfolioReport.Dividends.Col.OriginWithholding"), true), (Settings.LocalizationService.Instance.T("PortfolioReport.Dividends.Col.DestinationWithholding"), true), (Settings.LocalizationService.Instance.T("PortfolioReport.Dividends.Col.Net"), true));

                decimal totalGross = 0;
                decimal totalOriginWithholding = 0;
                decimal totalDestinationWithholding = 0;
                decimal totalNet = 0;

                foreach (var t in dividends)
                {
                    decimal gross = t.GrossDividend * ownershipFraction;
                    decimal originWh = t.WithholdingTaxOrigin * ownershipFraction;
                    decimal destinWh = t.WithholdingTax * ownershipFraction;
                    decimal net = t.DividendNet * ownershipFraction;

                    table.Cell().Element(Cell).Text($"{t.Date:dd/MM/yyyy}");
                    // Generate already drops dividends without an asset, so the null-conditional
                    // accesses only matter for other callers.
                    table.Cell().Element(Cell).Text(t.Asset?.Ticker + " — " + t.Asset?.Name);
                    table.Cell().Element(Cell).AlignRight().Text($"{gross:N2} €");
                    table.Cell().Element(Cell).AlignRight().Text($"{originWh:N2} €");
                    table.Cell().Element(Cell).AlignRight().Text($"{destinWh:N2} €");
                    table.Cell().Element(Cell).AlignRight().Text($"{net:N2} €").Bold();

                    totalGross += gross;
                    totalOriginWithholding += originWh;
                    totalDestinationWithholding += destinWh;
                    totalNet += net;
                }

                table.Cell().ColumnSpan(2).Element(TotalCell).Text(Settings.LocalizationService.Instance.T("PortfolioReport.Dividends.TotalLabel")).Bold();
                table.Cell().Element(TotalCell).AlignRight().Text($"{totalGross:N2} €").Bold();
                table.Cell().Element(TotalCell).AlignRight().Text($"{totalOriginWithholding:N2} €").Bold();
                table.Cell().Element(TotalCell).AlignRight().Text($"{totalDestinationWithholding:N2} €").Bold();
                table.Cell().Element(TotalCell).AlignRight().Text($"{totalNet:N2} €").Bold();
            });
        });
    }

    /// <summary>
    /// Positions without an asset pass the empty check but are excluded from grouping. A list that
    /// contains only such positions therefore draws the title and a grand total of zero.
    /// </summary>
    private static void BuildPatrimonioTable(IContainer container, IReadOnlyList<PortfolioPosition> positions, decimal ownershipFraction = 1m, int? yearEnd = null)
    {
        container.Column(column =>
        {
            // Posiciones al cierre de un ejercicio: el título lleva el 31/12 de ese año, no la fecha de hoy.
            SectionTitle(column, yearEnd.HasValue
                ? string.Format(Settings.LocalizationService.Instance.T("PortfolioReport.Patrimonio.SectionTitleAtYearEnd"), yearEnd)
                : string.Format(Settings.LocalizationService.Instance.T("PortfolioReport.Patrimonio.SectionTitleToday"), $"{DateTime.Now:dd/MM/yyyy}"));

            if (positions.Count == 0)
            {
                column.Item().Text(Settings.LocalizationService.Instance.T("PortfolioReport.Patrimonio.NoPositions"))
                    .FontColor(Colors.Grey.Darken1).Italic();
                return;
            }

            var byType = positions
                .Where(p => p.Asset != null)
                .GroupBy(p => p.Asset!.Type)
                .OrderBy(g => AssetTypeOrder(g.Key));

            decimal grandTotal = 0;

            foreach (var typeGroup in byType)
            {
                column.Item().PaddingTop(8)
                    .Text(AssetTypeLabel(typeGroup.Key))
                    .FontSize(11).Bold().FontColor(Colors.Blue.Darken2);

                column.Item().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(1.4f);   // ticker
                        columns.RelativeColumn(3.4f);   // nombre
                        columns.RelativeColumn(1.4f);   // cantidad
                        columns.RelativeColumn(1.4f);   // precio actual
                        columns.RelativeColumn(1.6f);   // valor patrimonial
                        columns.RelativeColumn(1f);     // moneda
                    });

                    DarkHeaderRow(table,
                        (Settings.LocalizationService.Instance.T("PortfolioView.Col.Ticker"), false), (Settings.LocalizationService.Instance.T("PortfolioView.Col.Company"), false),
                        (Settings.LocalizationService.Instance.T("PortfolioView.Col.Quantity"), true), (Settings.LocalizationService.Instance.T("Dashboard.Col.Price"), true), (Settings.LocalizationService.Instance.T("PortfolioReport.Patrimonio.Col.Valuation"), true),
                        (Settings.LocalizationService.Instance.T("PortfolioView.CurrencyLabel"), false));

                    decimal typeTotal = 0;

                    // The price is shown in the asset's own currency column, while the valuation
                    // is printed in euros and scaled by the fraction.
                    foreach (var p in typeGroup.OrderBy(p => p.Asset?.Ticker))
                    {
                        decimal marketValue = p.MarketValue * ownershipFraction;

                        table.Cell().Element(Cell).Text(p.Asset?.Ticker ?? "—");
                        table.Cell().Element(Cell).Text(p.Asset?.Name ?? "—");
                        table.Cell().Element(Cell).AlignRight().Text($"{p.Quantity:N2}");
                        table.Cell().Element(Cell).AlignRight().Text($"{p.CurrentPrice:N2}");
                        table.Cell().Element(Cell).AlignRight().Text($"{marketValue:N2} €").Bold();
                        table.Cell().Element(Cell).Text(p.Asset?.Currency ?? "EUR");

                        typeTotal += marketValue;
                    }

                    table.Cell().ColumnSpan(4).Element(TotalCell).Text(string.Format(Settings.LocalizationService.Instance.T("PortfolioReport.Patrimonio.TotalByType"), AssetTypeLabel(typeGroup.Key))).Bold();
                    table.Cell().Element(TotalCell).AlignRight().Text($"{typeTotal:N2} €").Bold();
                    table.Cell().Element(TotalCell).Text("");
                });

                // The grand total sums the unscaled market values of the group and then scales
                // them, which gives the same amount as adding the per-type totals.
                grandTotal += typeGroup.Sum(p => p.MarketValue) * ownershipFraction;
            }

            column.Item().PaddingTop(8).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    // A two-column table places the grand total under the valuation column of the
                    // tables above.
                    columns.RelativeColumn(8);
                    columns.RelativeColumn(1.6f);
                });

                table.Cell().Element(TotalCell).Text(Settings.LocalizationService.Instance.T("PortfolioReport.Patrimonio.GrandTotal")).Bold();
                table.Cell().Element(TotalCell).AlignRight().Text($"{grandTotal:N2} €").Bold();
            });
        });
    }

    /// <summary>
    /// Enum values without a case fall back to their name via ToString, so a new asset type still
    /// gets a label.
    /// </summary>
    private static string AssetTypeLabel(AssetType type) => type switch
    {
        AssetType.Stock     => Settings.LocalizationService.Instance.T("PortfolioReport.AssetType.Stock"),
        AssetType.ETF       => Settings.LocalizationService.Instance.T("PortfolioReport.AssetType.ETF"),
        AssetType.Fund      => Settings.LocalizationService.Instance.T("PortfolioReport.AssetType.Fund"),
        AssetType.Bond      => Settings.LocalizationService.Instance.T("PortfolioReport.AssetType.Bond"),
        AssetType.Option    => Settings.LocalizationService.Instance.T("PortfolioReport.AssetType.Option"),
        AssetType.Future    => Settings.LocalizationService.Instance.T("PortfolioReport.AssetType.Future"),
        AssetType.Crypto    => Settings.LocalizationService.Instance.T("PortfolioReport.AssetType.Crypto"),
        AssetType.Cash      => Settings.LocalizationService.Instance.T("PortfolioReport.AssetType.Cash"),
        AssetType.REIT      => Settings.LocalizationService.Instance.T("PortfolioReport.AssetType.REIT"),
        AssetType.Warrant   => Settings.LocalizationService.Instance.T("PortfolioReport.AssetType.Warrant"),
        AssetType.CFD       => Settings.LocalizationService.Instance.T("PortfolioReport.AssetType.CFD"),
        AssetType.Commodity => Settings.LocalizationService.Instance.T("PortfolioReport.AssetType.Commodity"),
        AssetType.Index     => Settings.LocalizationService.Instance.T("PortfolioReport.AssetType.Index"),
        _                   => type.ToString()
    };

    /// <summary>
    /// Instrucción de qué casilla del modelo 100 captura cada grupo de rendimientos/operaciones.
    /// </summary>
    private static string? AssetTypeCasillaHint(AssetType type) => type switch
    {
        AssetType.Stock or AssetType.ETF => Settings.LocalizationService.Instance.T("PortfolioReport.Casilla.Stock"),
        AssetType.Fund    => Settings.LocalizationService.Instance.T("PortfolioReport.Casilla.Fund"),
        AssetType.Crypto  => Settings.LocalizationService.Instance.T("PortfolioReport.Casilla.Crypto"),
        _                 => null
    };

    /// <summary>
    /// Fixes the order of type groups in the sales and net-worth sections. Unlisted types get 99
    /// and sort last, and OrderBy keeps groups with equal keys in their original order.
    /// </summary>
    private static int AssetTypeOrder(AssetType type) => type switch
    {
        AssetType.Stock => 0,
        AssetType.ETF => 1,
        AssetType.Fund => 2,
        AssetType.REIT => 3,
        AssetType.Bond => 4,
        AssetType.Crypto => 5,
        AssetType.CFD => 6,
        AssetType.Future => 7,
        AssetType.Option => 8,
        AssetType.Warrant => 9,
        AssetType.Commodity => 10,
        AssetType.Index => 11,
        AssetType.Cash => 12,
        _ => 99
    };

    /// <summary>
    /// Draws a full-width dark bar with white bold text; every section starts with one.
    /// </summary>
    private static void SectionTitle(ColumnDescriptor column, string title)
    {
        column.Item()
            .Background(Colors.Grey.Darken3)
            .Padding(6)
            .Text(title)
            .FontColor(Colors.White)
            .Bold()
            .FontSize(10);
    }

    /// <summary>
    /// Converts plain headers into the tuple form with right alignment off, so both overloads draw
    /// identical cells.
    /// </summary>
    private static void DarkHeaderRow(TableDescriptor table, params string[] headers)
    {
        DarkHeaderRow(table, headers.Select(h => (h, false)).ToArray());
    }

    /// <summary>
    /// Header cells use a light background and no border, unlike Cell. Alignment is applied before
    /// the text so that only right-aligned headers change.
    /// </summary>
    private static void DarkHeaderRow(TableDescriptor table, params (string text, bool rightAlign)[] headers)
    {
        foreach (var (text, rightAlign) in headers)
        {
            var c = table.Cell()
                .Background(Colors.Grey.Lighten2)
                .Padding(4);

            (rightAlign ? c.AlignRight() : c).Text(text).Bold().FontSize(7.5f);
        }
    }

    /// <summary>
    /// Cells fill the table left to right and wrap to the next row, so callers must pass exactly
    /// one value per column to keep the rows aligned.
    /// </summary>
    private static void DataRow(TableDescriptor table, params string[] values)
    {
        foreach (string value in values)
            table.Cell().Element(Cell).Text(value);
    }

    /// <summary>
    /// Shared body-cell style: a thin bottom rule and 4 points of padding. It is passed as a method
    /// group to Element.
    /// </summary>
    private static IContainer Cell(IContainer container)
        => container.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(4);

    /// <summary>
    /// Total rows get a shaded background and a darker top border that sets them apart from the
    /// body rows.
    /// </summary>
    private static IContainer TotalCell(IContainer container)
        => container.Background(Colors.Grey.Lighten3).BorderTop(1).BorderColor(Colors.Grey.Darken1).Padding(4);

    /// <summary>
    /// Draws a small disclaimer above the page counter, which QuestPDF fills with the current page
    /// number and the total page count at render time.
    /// </summary>
    private static void BuildFooter(IContainer container)
    {
        container.Column(column =>
        {
            column.Item()
                .PaddingBottom(4)
                .BorderTop(0.5f)
                .BorderColor(Colors.Grey.Lighten2)
                .PaddingTop(4)
                .Text(Settings.LocalizationService.Instance.T("PortfolioReport.Footer.Disclaimer"))
                .FontSize(6.5f)
                .FontColor(Colors.Grey.Darken1);

            column.Item().AlignCenter().Text(text =>
            {
                text.Span(Settings.LocalizationService.Instance.T("PortfolioReport.Footer.PageLabel")).FontSize(7).FontColor(Colors.Grey.Darken1);
                text.CurrentPageNumber().FontSize(7).FontColor(Colors.Grey.Darken1);
                text.Span(Settings.LocalizationService.Instance.T("PortfolioReport.Footer.PageOfLabel")).FontSize(7).FontColor(Colors.Grey.Darken1);
                text.TotalPages().FontSize(7).FontColor(Colors.Grey.Darken1);
            });
        });
    }

    /// <summary>
    /// Fiscal reports are named by portfolio and year, other reports by portfolio and filter. Each
    /// invalid file-name character splits the text and is replaced by "_", so "A/B" becomes "A_B".
    /// Spaces are then removed, and "_" plus today's date in yyyyMMdd form and ".pdf" are appended.
    /// </summary>
    public static string BuildDefaultFileName(string portfolioName, string filterDescription, int? fiscalYear = null)
    {
        string raw = fiscalYear.HasValue
            ? $"InformeFiscal_{portfolioName}_{fiscalYear}"
            : $"{portfolioName}_{filterDescription}";

        var sanitized = string.Join("_", raw.Split(Path.GetInvalidFileNameChars()))
            .Replace(" ", "");

        return $"{sanitized}_{DateTime.Now:yyyyMMdd}.pdf";
    }
}
