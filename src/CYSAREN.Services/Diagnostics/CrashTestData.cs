/*
 * Builds a fixed, hard-coded set of stock assets and transactions, plus corporate-action events,
 * entirely from literals. CreateAssets returns 40 assets in a set order (EUR first, then USD, then
 * GBP, CHF and JPY), and CreateTransactions walks that list by position, calling one scenario
 * helper per asset. Every helper ends in CreateTransaction, which copies the asset's currency and
 * derives commission, market fees, exchange fee, broker and account from the asset and the
 * transaction type. AddCorporateActionScenarios then layers rights and split events onto a
 * portfolio, reusing positions whose buys CreateTransactions set up, so both methods must be given
 * the same list in the same order.
 */
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;
using CYSAREN.Domain.Services;

namespace CYSAREN.Services.Diagnostics
{
    /// <summary>
    /// Keeps no state of its own; every result lives in the lists, assets and portfolio that
    /// callers pass in or get back.
    /// </summary>
    public static class CrashTestData
    {
        /// <summary>
        /// Expects the list from CreateAssets, or one with at least 40 entries in the same order:
        /// scenario k reads assets[k]. The USD helpers rely on assets 22–33 already being USD,
        /// while the other-currency helpers overwrite the currency of whatever asset they get. Rows
        /// are appended scenario by scenario, so the result is grouped by asset rather than sorted
        /// by date.
        /// </summary>
        public static IReadOnlyList<Transaction> CreateTransactions(
            IReadOnlyList<Asset> assets)
        {
            // Every helper appends to this one list; nothing else holds it until it is returned.
            var transactions = new List<Transaction>();

            // 0 - Buy + Sell same year with profit.
            AddBuySellSameYear(
                transactions,
                assets[0],
                100,
                10m,
                100,
                13m,
                new DateTime(2022, 1, 15),
                new DateTime(2022, 9, 15),
                1m);

            // 1 - Buy + Sell different years with profit.
            AddBuySellDifferentYears(
                transactions,
                assets[1],
                100,
                20m,
                100,
                28m,
                new DateTime(2023, 2, 10),
                new DateTime(2025, 6, 10),
                1m);

            // 2 - Partial sale FIFO.
            AddPartialSale(
                transactions,
                assets[2],
                [
                    (100, 10m, new DateTime(2022, 3, 10)),
                    (100, 15m, new DateTime(2023, 3, 10)),
                    (100, 20m, new DateTime(2024, 3, 10)),
                ],
                120,
                25m,
                new DateTime(2025, 5, 10),
                1m);

            // 3 - Open position.
            AddOpenPosition(
                transactions,
                assets[3],
                250,
                18m,
                new DateTime(2024, 1, 15),
                1m);

            // 4 - Partial sale with remaining open position.
            AddPartialOpenPosition(
                transactions,
                assets[4],
                300,
                12m,
                100,
                18m,
                new DateTime(2023, 2, 15),
                new DateTime(2025, 2, 15),
                1m);

            // 5 - Same-year sale.
            AddBuySellSameYear(
                transactions,
                assets[5],
                500,
                5m,
                500,
                7m,
                new DateTime(2021, 4, 15),
                new DateTime(2021, 12, 15),
                1m);

            // 6 - Multiple buys.
            AddMultipleBuys(
                transactions,
                assets[6],
                [
                    (50, 20m, new DateTime(2022, 1, 10)),
                    (75, 24m, new DateTime(2022, 6, 10)),
                    (125, 18m, new DateTime(2023, 1, 10)),
                ],
                1m);

            // 7 - Open position.
            AddOpenPosition(
                transactions,
                assets[7],
                150,
                30m,
                new DateTime(2025, 1, 20),
                1m);

            // 8 - Sale with different year.
            AddBuySellDifferentYears(
                transactions,
                assets[8],
                200,
                11m,
                100,
                16m,
                new DateTime(2021, 5, 10),
                new DateTime(2024, 8, 10),
                1m);

            // 9 - Dividend open position.
            AddDividendPosition(
                transactions,
                assets[9],
                200,
                14m,
                100,
                2m,
                0.19m,
                new DateTime(2023, 3, 15),
                new DateTime(2024, 12, 15),
                1m);

            // 10 - Fee noise + partial sale.
            AddFeePosition(
                transactions,
                assets[10],
                100,
                22m,
                50,
                25m,
                new DateTime(2024, 2, 15),
                new DateTime(2025, 2, 15),
                1m);

            // 11 - Final open position noise.
            AddOpenPosition(
                transactions,
                assets[11],
                75,
                40m,
                new DateTime(2026, 1, 15),
                1m);

            // EUR remaining transactions.
            AddBuySellSameYear(
                transactions,
                assets[12],
                100,
                25m,
                100,
                32m,
                new DateTime(2022, 2, 10),
                new DateTime(2022, 11, 10),
                1m);

            // Buys and sells 200 units, leaving none open; the helper never compares years, so the
            // gap between buy and sale comes only from the dates passed here.
            AddBuySellDifferentYears(
                transactions,
                assets[13],
                200,
                16m,
                200,
                23m,
                new DateTime(2022, 4, 10),
                new DateTime(2025, 4, 10),
                1m);

            // Two lots of 100, then a sale of 75, which is smaller than the first lot; taken
            // oldest-first it leaves 25 of the first lot plus all of the second, 125 in all.
            AddPartialSale(
                transactions,
                assets[14],
                [
                    (100, 30m, new DateTime(2022, 5, 10)),
                    (100, 35m, new DateTime(2023, 5, 10)),
                ],
                75,
                45m,
                new DateTime(2025, 5, 10),
                1m);

            // A single buy with no sale, so all 120 units stay open.
            AddOpenPosition(
                transactions,
                assets[15],
                120,
                42m,
                new DateTime(2024, 2, 10),
                1m);

            // Three lots of 100 at 12, 18 and 24 with no sale: 300 units at a total cost of 1,200
            // + 1,800 + 2,400 = 5,400 before fees.
            AddMultipleBuys(
                transactions,
                assets[16],
                [
                    (100, 12m, new DateTime(2021, 6, 10)),
                    (100, 18m, new DateTime(2022, 6, 10)),
                    (100, 24m, new DateTime(2023, 6, 10)),
                ],
                1m);

            // Withholding is gross times rate: 1.50 × 0.15 = 0.225. The dividend row carries
            // quantity 300 and price 0.
            AddDividendPosition(
                transactions,
                assets[17],
                300,
                15m,
                300,
                1.50m,
                0.15m,
                new DateTime(2023, 1, 10),
                new DateTime(2025, 6, 10),
                1m);

            // Here 50 is the buy price, 25 the fee and 20 the quantity sold. The helper sells 20
            // of the 100 at 50 × 1.25 = 62.5 and records the 25 fee ten days before the sale.
            AddFeePosition(
                transactions,
                assets[18],
                100,
                50m,
                25m,
                20m,
                new DateTime(2022, 7, 10),
                new DateTime(2025, 7, 10),
                1m);

            // Sells 75 of the 150 bought, so half the position stays open despite the helper's
            // name.
            AddBuySellDifferentYears(
                transactions,
                assets[19],
                150,
                17m,
                75,
                29m,
                new DateTime(2021, 8, 10),
                new DateTime(2024, 8, 10),
                1m);

            // 500 units held at assets[20], the same index AddCorporateActionScenarios uses for
            // its expiring-rights case.
            AddOpenPosition(
                transactions,
                assets[20],
                500,
                8m,
                new DateTime(2025, 3, 10),
                1m);

            // 61 units held at assets[21], the asset AddCorporateActionScenarios later applies the
            // 1.5 ratio split to.
            AddOpenPosition(
                transactions,
                assets[21],
                61,
                55m,
                new DateTime(2026, 2, 10),
                1m);

            // USD scenarios.
            AddUsdPosition(
                transactions,
                assets[22],
                100,
                150m,
                new DateTime(2022, 3, 15),
                0.93m);

            // Records one buy, like AddOpenPosition. Because the asset is USD, CreateTransaction
            // adds the 2.50 exchange fee on top of the 5 commission and 1.50 market fees.
            AddUsdPosition(
                transactions,
                assets[23],
                100,
                300m,
                new DateTime(2022, 4, 15),
                0.92m);

            // Each lot carries its own rate, so the three buys are recorded at 0.88, 0.93 and 0.91
            // rather than at one shared rate.
            AddMultipleUsdBuys(
                transactions,
                assets[24],
                [
                    (50, 100m, new DateTime(2022, 1, 15), 0.88m),
                    (50, 120m, new DateTime(2023, 1, 15), 0.93m),
                    (100, 140m, new DateTime(2024, 1, 15), 0.91m),
                ]);

            // Buy and sale use separate rates (0.94 and 0.92); 50 of the 100 units are sold,
            // leaving 50 open.
            AddUsdBuySell(
                transactions,
                assets[25],
                100,
                200m,
                50,
                260m,
                new DateTime(2023, 2, 15),
                new DateTime(2025, 2, 15),
                0.94m,
                0.92m);

            // Withholding is 2 × 0.15 = 0.30. Since the asset is USD, the dividend row also gets
            // the 2.50 exchange fee, but no commission or market fees.
            AddUsdDividend(
                transactions,
                assets[26],
                100,
                180m,
                100,
                2m,
                0.15m,
                new DateTime(2023, 3, 15),
                new DateTime(2025, 3, 15),
                0.93m);

            // Withholding is 1.20 × 0.30 = 0.36; the buy and the dividend share the 0.92 rate.
            AddUsdDividend(
                transactions,
                assets[27],
                200,
                90m,
                200,
                1.20m,
                0.30m,
                new DateTime(2022, 4, 15),
                new DateTime(2024, 4, 15),
                0.92m);

            // Sells 100 of 200, with 0.90 at the buy and 0.93 at the sale, so 100 stay open.
            AddUsdPartialSale(
                transactions,
                assets[28],
                200,
                75m,
                100,
                110m,
                new DateTime(2022, 5, 15),
                new DateTime(2025, 5, 15),
                0.90m,
                0.93m);

            // Buy only: 300 units at 45, nothing sold.
            AddUsdOpenPosition(
                transactions,
                assets[29],
                300,
                45m,
                new DateTime(2024, 6, 15),
                0.94m);

            AddUsdOpenPosition(
                transactions,
                assets[30],
                75,
                400m,
                new DateTime(2025, 7, 15),
                0.91m);

            // Full sale: 100 units bought at 50 and sold at 70, at rates 0.84 and 0.92.
            AddUsdBuySell(
                transactions,
                assets[31],
                100,
                50m,
                100,
                70m,
                new DateTime(2021, 8, 15),
                new DateTime(2023, 8, 15),
                0.84m,
                0.92m);

            // One buy of 300, then two sales of 100, each with its own date and rate; 300 − 100 −
            // 100 = 100 units remain.
            AddUsdMultipleSales(
                transactions,
                assets[32],
                300,
                60m,
                100,
                75m,
                100,
                90m,
                new DateTime(2022, 9, 15),
                new DateTime(2024, 9, 15),
                new DateTime(2025, 9, 15),
                0.87m,
                0.91m,
                0.93m);

            // A buy plus a 40 expense row six months later; no sale follows.
            AddUsdFeePosition(
                transactions,
                assets[33],
                100,
                220m,
                40m,
                new DateTime(2023, 10, 15),
                0.94m);

            // Other currency scenarios.
            AddOtherCurrencyPosition(
                transactions,
                assets[34],
                100,
                100m,
                "GBP",
                0.86m,
                new DateTime(2023, 1, 15));

            // The helper writes "CHF" onto the asset before the buy, which matches the currency
            // CreateAssets already gave it.
            AddOtherCurrencyPosition(
                transactions,
                assets[35],
                200,
                80m,
                "CHF",
                1.02m,
                new DateTime(2024, 2, 15));

            // A JPY asset with a very small rate; the flat 2.50 exchange fee still applies, since
            // that fee depends only on the currency not being EUR.
            AddOtherCurrencyPosition(
                transactions,
                assets[36],
                100,
                1200m,
                "JPY",
                0.0064m,
                new DateTime(2022, 3, 15));

            // Full sale of 100 units in GBP, with separate buy and sale rates.
            AddOtherCurrencyBuySell(
                transactions,
                assets[37],
                100,
                50m,
                100,
                65m,
                "GBP",
                new DateTime(2022, 4, 15),
                new DateTime(2025, 4, 15),
                0.84m,
                0.87m);

            AddOtherCurrencyPosition(
                transactions,
                assets[38],
                150,
                75m,
                "CHF",
                1.01m,
                new DateTime(2025, 5, 15));

            // The last scenario; assets[39] is the highest index read, which sets the minimum list
            // length of 40.
            AddOtherCurrencyPosition(
                transactions,
                assets[39],
                250,
                60m,
                "GBP",
                0.85m,
                new DateTime(2026, 1, 15));

            return transactions;
        }

        /// <summary>
        /// Positions in this list matter: indices 0–21 are EUR, 22–33 USD and 34–39 GBP, CHF or
        /// JPY, matching the helpers CreateTransactions applies to each index. A new list and new
        /// Asset objects are built on each call.
        /// </summary>
        public static List<Asset> CreateAssets()
        {
            return
            [
                // EUR
                CreateAsset("Iberdrola", "IBE.MC", "Spain", "EUR"),
                CreateAsset("Banco Santander", "SAN.MC", "Spain", "EUR"),
                CreateAsset("BBVA", "BBVA.MC", "Spain", "EUR"),
                CreateAsset("Inditex", "ITX.MC", "Spain", "EUR"),
                CreateAsset("Repsol", "REP.MC", "Spain", "EUR"),
                CreateAsset("Telefonica", "TEF.MC", "Spain", "EUR"),
                CreateAsset("Aena", "AENA.MC", "Spain", "EUR"),
                CreateAsset("Amadeus", "AMS.MC", "Spain", "EUR"),
                CreateAsset("Endesa", "ELE.MC", "Spain", "EUR"),
                CreateAsset("Mapfre", "MAP.MC", "Spain", "EUR"),
                CreateAsset("Naturgy", "NTGY.MC", "Spain", "EUR"),
                CreateAsset("Ferrovial", "FER.MC", "Spain", "EUR"),

                CreateAsset("Siemens", "SIE.DE", "Germany", "EUR"),
                CreateAsset("SAP", "SAP.DE", "Germany", "EUR"),
                CreateAsset("Allianz", "ALV.DE", "Germany", "EUR"),

                CreateAsset("Airbus", "AIR.PA", "France", "EUR"),
                CreateAsset("LVMH", "MC.PA", "France", "EUR"),
                CreateAsset("TotalEnergies", "TTE.PA", "France", "EUR"),
                CreateAsset("BNP Paribas", "BNP.PA", "France", "EUR"),

                CreateAsset("ASML", "ASML.AS", "Netherlands", "EUR"),
                CreateAsset("Unilever", "UNA.AS", "Netherlands", "EUR"),

                CreateAsset("Deutsche Telekom", "DTE.DE", "Germany", "EUR"),

                // USD
                CreateAsset("Microsoft", "MSFT", "USA", "USD"),
                CreateAsset("Apple", "AAPL", "USA", "USD"),
                CreateAsset("Amazon", "AMZN", "USA", "USD"),
                CreateAsset("NVIDIA", "NVDA", "USA", "USD"),
                CreateAsset("Coca-Cola", "KO", "USA", "USD"),
                CreateAsset("Johnson & Johnson", "JNJ", "USA", "USD"),
                CreateAsset("Procter & Gamble", "PG", "USA", "USD"),
                CreateAsset("McDonald's", "MCD", "USA", "USD"),
                CreateAsset("Tesla", "TSLA", "USA", "USD"),
                CreateAsset("Visa", "V", "USA", "USD"),
                CreateAsset("PepsiCo", "PEP", "USA", "USD"),
                CreateAsset("Intel", "INTC", "USA", "USD"),

                // Otros
                CreateAsset("AstraZeneca", "AZN", "UK", "GBP"),
                CreateAsset("Nestle", "NESN", "Switzerland", "CHF"),
                CreateAsset("Toyota", "7203", "Japan", "JPY"),
                CreateAsset("Shell", "SHEL", "UK", "GBP"),
                CreateAsset("Roche", "ROG", "Switzerland", "CHF"),
                CreateAsset("BP", "BP", "UK", "GBP"),
            ];
        }

        /// <summary>
        /// Market and Exchange both reuse the country string, LastPrice starts at 0, and LastUpdate
        /// takes the local clock at creation, so two runs never produce identical assets.
        /// </summary>
        private static Asset CreateAsset(
            string name,
            string ticker,
            string country,
            string currency)
        {
            return new Asset
            {
                Name = name,
                Ticker = ticker,
                Country = country,
                Currency = currency,
                Market = country,
                Exchange = country,
                Provider = "CrashTest",
                Type = AssetType.Stock,
                Active = true,
                LastPrice = 0,
                LastUpdate = DateTime.Now
            };
        }

        /// <summary>
        /// AddBuy and AddSell differ only in the TransactionType they pass; all fee, currency and
        /// broker logic lives in CreateTransaction.
        /// </summary>
        private static void AddBuy(
            List<Transaction> list,
            Asset asset,
            decimal quantity,
            decimal price,
            DateTime date,
            decimal exchangeRate)
        {
            list.Add(CreateTransaction(
                asset,
                TransactionType.Buy,
                quantity,
                price,
                date,
                exchangeRate));
        }

        private static void AddSell(
            List<Transaction> list,
            Asset asset,
            decimal quantity,
            decimal price,
            DateTime date,
            decimal exchangeRate)
        {
            list.Add(CreateTransaction(
                asset,
                TransactionType.Sell,
                quantity,
                price,
                date,
                exchangeRate));
        }

        /// <summary>
        /// Appends a buy, then a sell. The "same year" and the quantity sold come entirely from the
        /// caller's arguments; nothing here checks dates or compares quantities.
        /// </summary>
        private static void AddBuySellSameYear(
            List<Transaction> list,
            Asset asset,
            decimal buyQuantity,
            decimal buyPrice,
            decimal sellQuantity,
            decimal sellPrice,
            DateTime buyDate,
            DateTime sellDate,
            decimal exchangeRate)
        {
            AddBuy(list, asset, buyQuantity, buyPrice, buyDate, exchangeRate);
            AddSell(list, asset, sellQuantity, sellPrice, sellDate, exchangeRate);
        }

        /// <summary>
        /// Same steps as AddBuySellSameYear; whether the sale falls in a later year depends only on
        /// the dates passed. Scenario 8, for example, sells 100 of 200, leaving 100 open.
        /// </summary>
        private static void AddBuySellDifferentYears(
            List<Transaction> list,
            Asset asset,
            decimal buyQuantity,
            decimal buyPrice,
            decimal sellQuantity,
            decimal sellPrice,
            DateTime buyDate,
            DateTime sellDate,
            decimal exchangeRate)
        {
            AddBuy(list, asset, buyQuantity, buyPrice, buyDate, exchangeRate);
            AddSell(list, asset, sellQuantity, sellPrice, sellDate, exchangeRate);
        }

        /// <summary>
        /// Adds every lot in the order given, then one sale after them. Scenario 2 buys 100 units
        /// each at 10, 15 and 20 and sells 120; taken oldest-first, that uses the whole first lot
        /// and 20 of the second, leaving 180.
        /// </summary>
        private static void AddPartialSale(
            List<Transaction> list,
            Asset asset,
            IEnumerable<(decimal Quantity, decimal Price, DateTime Date)> buys,
            decimal sellQuantity,
            decimal sellPrice,
            DateTime sellDate,
            decimal exchangeRate)
        {
            foreach (var buy in buys)
            {
                AddBuy(list, asset, buy.Quantity, buy.Price, buy.Date, exchangeRate);
            }

            AddSell(list, asset, sellQuantity, sellPrice, sellDate, exchangeRate);
        }

        /// <summary>
        /// A single buy with no sale, so the whole quantity stays open.
        /// </summary>
        private static void AddOpenPosition(
            List<Transaction> list,
            Asset asset,
            decimal quantity,
            decimal price,
            DateTime date,
            decimal exchangeRate)
        {
            AddBuy(list, asset, quantity, price, date, exchangeRate);
        }

        /// <summary>
        /// Same steps as the buy-sell helpers; the position stays partly open only because callers
        /// sell less than they buy, as scenario 4 sells 100 of 300.
        /// </summary>
        private static void AddPartialOpenPosition(
            List<Transaction> list,
            Asset asset,
            decimal buyQuantity,
            decimal buyPrice,
            decimal sellQuantity,
            decimal sellPrice,
            DateTime buyDate,
            DateTime sellDate,
            decimal exchangeRate)
        {
            AddBuy(list, asset, buyQuantity, buyPrice, buyDate, exchangeRate);
            AddSell(list, asset, sellQuantity, sellPrice, sellDate, exchangeRate);
        }

        /// <summary>
        /// Adds one buy per lot, all at the one shared rate. Scenario 6 ends with 50 + 75 + 125 =
        /// 250 units.
        /// </summary>
        private static void AddMultipleBuys(
            List<Transaction> list,
            Asset asset,
            IEnumerable<(decimal Quantity, decimal Price, DateTime Date)> buys,
            decimal exchangeRate)
        {
            foreach (var buy in buys)
            {
                AddBuy(list, asset, buy.Quantity, buy.Price, buy.Date, exchangeRate);
            }
        }

        /// <summary>
        /// Adds the buy first, then a Dividend row with price 0 built through CreateTransaction, so
        /// that row gets no commission or market fees. WithholdingTax is gross times rate; in
        /// scenario 9 that is 2 × 0.19 = 0.38.
        /// </summary>
        private static void AddDividendPosition(
            List<Transaction> list,
            Asset asset,
            decimal quantity,
            decimal price,
            decimal dividendQuantity,
            decimal grossDividend,
            decimal withholdingRate,
            DateTime buyDate,
            DateTime dividendDate,
            decimal exchangeRate)
        {
            AddBuy(list, asset, quantity, price, buyDate, exchangeRate);

            var dividend = CreateTransaction(
                asset,
                TransactionType.Dividend,
                dividendQuantity,
                0,
                dividendDate,
                exchangeRate);

            // These fields are set after creation because CreateTransaction has no parameters for
            // them.
            dividend.GrossDividend = grossDividend;
            dividend.WithholdingTax = grossDividend * withholdingRate;

            list.Add(dividend);
        }

        /// <summary>
        /// Adds three rows: the buy, an Expenses row with quantity and price 0 holding the fee in
        /// OtherFees, then a sale priced at 1.25 times the buy price. Scenario 10 passes a fee of
        /// 50 and sells 25 of 100 at 22 × 1.25 = 27.5, so 75 stay open.
        /// </summary>
        private static void AddFeePosition(
            List<Transaction> list,
            Asset asset,
            decimal quantity,
            decimal price,
            decimal fee,
            decimal sellQuantity,
            DateTime buyDate,
            DateTime sellDate,
            decimal exchangeRate)
        {
            AddBuy(list, asset, quantity, price, buyDate, exchangeRate);

            // Dated ten days before the sale, so it falls between buy and sale as long as those
            // two dates are more than ten days apart.
            var feeTransaction = CreateTransaction(
                asset,
                TransactionType.Expenses,
                0,
                0,
                sellDate.AddDays(-10),
                exchangeRate);

            feeTransaction.OtherFees = fee;
            list.Add(feeTransaction);

            // There is no sell-price parameter; the sale price is always derived from the buy
            // price.
            AddSell(
                list,
                asset,
                sellQuantity,
                price * 1.25m,
                sellDate,
                exchangeRate);
        }

        /// <summary>
        /// Same body as AddOpenPosition; USD handling comes only from the asset's currency, which
        /// CreateTransaction reads.
        /// </summary>
        private static void AddUsdPosition(
            List<Transaction> list,
            Asset asset,
            decimal quantity,
            decimal price,
            DateTime date,
            decimal exchangeRate)
        {
            AddBuy(list, asset, quantity, price, date, exchangeRate);
        }

        /// <summary>
        /// Unlike AddMultipleBuys, each tuple carries its own exchange rate, so lots can be bought
        /// at different rates.
        /// </summary>
        private static void AddMultipleUsdBuys(
            List<Transaction> list,
            Asset asset,
            IEnumerable<(
                decimal Quantity,
                decimal Price,
                DateTime Date,
                decimal ExchangeRate)> buys)
        {
            foreach (var buy in buys)
            {
                AddBuy(
                    list,
                    asset,
                    buy.Quantity,
                    buy.Price,
                    buy.Date,
                    buy.ExchangeRate);
            }
        }

        /// <summary>
        /// Buy and sale each take their own rate, whereas the EUR buy-sell helpers share one.
        /// </summary>
        private static void AddUsdBuySell(
            List<Transaction> list,
            Asset asset,
            decimal buyQuantity,
            decimal buyPrice,
            decimal sellQuantity,
            decimal sellPrice,
            DateTime buyDate,
            DateTime sellDate,
            decimal buyExchangeRate,
            decimal sellExchangeRate)
        {
            AddBuy(list, asset, buyQuantity, buyPrice, buyDate, buyExchangeRate);
            AddSell(list, asset, sellQuantity, sellPrice, sellDate, sellExchangeRate);
        }

        /// <summary>
        /// Same steps as AddDividendPosition; on a non-EUR asset the dividend row also carries the
        /// 2.50 exchange fee.
        /// </summary>
        private static void AddUsdDividend(
            List<Transaction> list,
            Asset asset,
            decimal quantity,
            decimal price,
            decimal dividendQuantity,
            decimal grossDividend,
            decimal withholdingRate,
            DateTime buyDate,
            DateTime dividendDate,
            decimal exchangeRate)
        {
            AddBuy(list, asset, quantity, price, buyDate, exchangeRate);

            var dividend = CreateTransaction(
                asset,
                TransactionType.Dividend,
                dividendQuantity,
                0,
                dividendDate,
                exchangeRate);

            dividend.GrossDividend = grossDividend;
            dividend.WithholdingTax = grossDividend * withholdingRate;

            list.Add(dividend);
        }

        /// <summary>
        /// Same steps as AddUsdBuySell; the position is partial only because the caller sells less
        /// than it buys.
        /// </summary>
        private static void AddUsdPartialSale(
            List<Transaction> list,
            Asset asset,
            decimal buyQuantity,
            decimal buyPrice,
            decimal sellQuantity,
            decimal sellPrice,
            DateTime buyDate,
            DateTime sellDate,
            decimal buyExchangeRate,
            decimal sellExchangeRate)
        {
            AddBuy(list, asset, buyQuantity, buyPrice, buyDate, buyExchangeRate);
            AddSell(list, asset, sellQuantity, sellPrice, sellDate, sellExchangeRate);
        }

        private static void AddUsdOpenPosition(
            List<Transaction> list,
            Asset asset,
            decimal quantity,
            decimal price,
            DateTime date,
            decimal exchangeRate)
        {
            AddBuy(list, asset, quantity, price, date, exchangeRate);
        }

        /// <summary>
        /// Appends the buy, then the two sales in argument order; neither sale checks what remains.
        /// Scenario 32 leaves 300 − 100 − 100 = 100 units.
        /// </summary>
        private static void AddUsdMultipleSales(
            List<Transaction> list,
            Asset asset,
            decimal buyQuantity,
            decimal buyPrice,
            decimal sellQuantity1,
            decimal sellPrice1,
            decimal sellQuantity2,
            decimal sellPrice2,
            DateTime buyDate,
            DateTime sellDate1,
            DateTime sellDate2,
            decimal buyExchangeRate,
            decimal sellExchangeRate1,
            decimal sellExchangeRate2)
        {
            AddBuy(list, asset, buyQuantity, buyPrice, buyDate, buyExchangeRate);
            AddSell(list, asset, sellQuantity1, sellPrice1, sellDate1, sellExchangeRate1);
            AddSell(list, asset, sellQuantity2, sellPrice2, sellDate2, sellExchangeRate2);
        }

        /// <summary>
        /// A buy plus an Expenses row dated six months after it, holding the fee in OtherFees;
        /// unlike AddFeePosition, no sale follows.
        /// </summary>
        private static void AddUsdFeePosition(
            List<Transaction> list,
            Asset asset,
            decimal quantity,
            decimal price,
            decimal fee,
            DateTime buyDate,
            decimal exchangeRate)
        {
            AddBuy(list, asset, quantity, price, buyDate, exchangeRate);

            var feeTransaction = CreateTransaction(
                asset,
                TransactionType.Expenses,
                0,
                0,
                buyDate.AddMonths(6),
                exchangeRate);

            feeTransaction.OtherFees = fee;
            list.Add(feeTransaction);
        }

        /// <summary>
        /// Overwrites Currency on the shared Asset before the buy, so the transaction's Currency
        /// and the exchange-fee choice both use the value passed here. The assignment must come
        /// before AddBuy, because CreateTransaction reads asset.Currency when it builds the row.
        /// </summary>
        private static void AddOtherCurrencyPosition(
            List<Transaction> list,
            Asset asset,
            decimal quantity,
            decimal price,
            string currency,
            decimal exchangeRate,
            DateTime date)
        {
            asset.Currency = currency;
            AddBuy(list, asset, quantity, price, date, exchangeRate);
        }

        /// <summary>
        /// The same currency overwrite as AddOtherCurrencyPosition, done once before both rows so
        /// the buy and the sale carry the same currency.
        /// </summary>
        private static void AddOtherCurrencyBuySell(
            List<Transaction> list,
            Asset asset,
            decimal buyQuantity,
            decimal buyPrice,
            decimal sellQuantity,
            decimal sellPrice,
            string currency,
            DateTime buyDate,
            DateTime sellDate,
            decimal buyExchangeRate,
            decimal sellExchangeRate)
        {
            asset.Currency = currency;

            AddBuy(list, asset, buyQuantity, buyPrice, buyDate, buyExchangeRate);
            AddSell(list, asset, sellQuantity, sellPrice, sellDate, sellExchangeRate);
        }

        /// <summary>
        /// Builds every row this class emits through the helpers. Buy and Sell get a 5 commission
        /// and 1.50 market fees; any other type gets neither. The 2.50 exchange fee depends only on
        /// the asset's currency, compared with "EUR" ignoring case, so it applies to rows of any
        /// type on a non-EUR asset. PortfolioCurrency is always "EUR" here.
        /// </summary>
        private static Transaction CreateTransaction(
            Asset asset,
            TransactionType type,
            decimal quantity,
            decimal price,
            DateTime date,
            decimal exchangeRate)
        {
            bool isTradingOperation =
                type == TransactionType.Buy ||
                type == TransactionType.Sell;

            return new Transaction
            {
                Asset = asset,
                Type = type,
                Date = date,
                Quantity = quantity,
                Price = price,

                Currency = asset.Currency,
                PortfolioCurrency = "EUR",
                ExchangeRate = exchangeRate,

                Commission = isTradingOperation ? 5m : 0,
                MarketFees = isTradingOperation ? 1.50m : 0,
                CurrencyExchangeFee = asset.Currency.Equals("EUR", StringComparison.OrdinalIgnoreCase) ? 0 : 2.50m,

                Broker = GetBroker(asset),
                Account = GetAccount(asset)
            };
        }

        /// <summary>
        /// Picks one of three brokers from the sum of the ticker's character codes modulo 3, so the
        /// same ticker always maps to the same broker. For example, "KO" gives 75 + 79 = 154, and
        /// 154 % 3 = 1, so the result is "Broker B".
        /// </summary>
        private static string GetBroker(Asset asset)
        {
            ArgumentNullException.ThrowIfNull(asset);

            // Each char widens to its UTF-16 code as an int, so the sum and the modulo are plain
            // int arithmetic.
            var hash = asset.Ticker.Sum(c => c);
            var index = hash % 3;

            return index switch
            {
                0 => "Broker A",
                1 => "Broker B",
                _ => "Broker C"
            };
        }

        /// <summary>
        /// Uses the same hash as GetBroker, so broker and account always pair up: Broker A with
        /// Cuenta Principal, B with Cuenta Inversión, and C with Cuenta Internacional. For example,
        /// "V" gives 86, and 86 % 3 = 2, which selects the third account.
        /// </summary>
        private static string GetAccount(Asset asset)
        {
            ArgumentNullException.ThrowIfNull(asset);

            var hash = asset.Ticker.Sum(c => c);
            var index = hash % 3;

            return index switch
            {
                0 => "Cuenta Principal",
                1 => "Cuenta Inversión",
                _ => "Cuenta Internacional"
            };
        }

        /// <summary>
        /// Adds four corporate-action cases to the given portfolio, choosing assets by index from
        /// the list used for CreateTransactions, so that method's index-to-scenario pairing must be
        /// kept. Each case sits in its own block so asset and action can be declared again. Rights
        /// quantities are literals, not read from the portfolio's holdings.
        /// </summary>
        public static void AddCorporateActionScenarios(
            Portfolio portfolio,
            IReadOnlyList<Asset> assets)
        {
            // Both services are created once and shared by the three rights cases.
            var capitalIncreaseService = new CapitalIncreaseService();
            var rightsService = new CorporateActionRightsService();

            // Caso 1 - Exercise Rights
            {
                var asset = assets[10]; // Fee position

                // Created with rightsAssigned set to 0; rights come afterwards through
                // AssignRights for the stated quantity.
                var action = capitalIncreaseService.Create(
                    asset,
                    new DateTime(2025, 9, 10),
                    rightsAssigned: 0m,
                    subscriptionPrice: 15m);

                rightsService.AssignRights(
                    portfolio,
                    action,
                    quantity: 200);

                // Called on the RightsService type itself, not on the rightsService instance
                // created above.
                RightsService.ExerciseRights(
                    action,
                    rightsQuantity: 200,
                    newShares: 100,
                    subscriptionPrice: 15m);

                // The Buy for the 100 new shares is added directly rather than through
                // CreateTransaction, so it has no commission, fees, broker or account, uses
                // ExchangeRate 1, and takes its portfolio currency from portfolio.BaseCurrency
                // instead of the fixed "EUR".
                portfolio.Transactions.Add(
                    new Transaction
                    {
                        Asset = asset,
                        Type = TransactionType.Buy,
                        Date = action.Date,
                        Quantity = 100m,
                        Price = 15m,
                        Currency = asset.Currency,
                        PortfolioCurrency = portfolio.BaseCurrency,
                        ExchangeRate = 1m
                    });
            }

            // Caso 2 - Sell Rights
            {
                var asset = assets[11]; // Open position

                var action = capitalIncreaseService.Create(
                    asset,
                    new DateTime(2025, 10, 5),
                    rightsAssigned: 0m,
                    subscriptionPrice: 30m);

                rightsService.AssignRights(
                    portfolio,
                    action,
                    quantity: 75);

                // Sells all 75 assigned rights at 0.42 each with zero commission; unlike case 1,
                // no transaction is added to the portfolio here directly.
                RightsService.SellRights(
                    action,
                    quantity: 75,
                    price: 0.42m,
                    commission: 0m);
            }

            // Caso 3 - Expire Rights
            {
                var asset = assets[20]; // Open position

                var action = capitalIncreaseService.Create(
                    asset,
                    new DateTime(2025, 11, 20),
                    rightsAssigned: 0m,
                    subscriptionPrice: 4m);

                rightsService.AssignRights(
                    portfolio,
                    action,
                    quantity: 500);

                // All 500 assigned rights expire; none are exercised or sold.
                RightsService.ExpireRights(
                    action,
                    quantity: 500);
            }

            // Final Corporate Action - Ratio Split
            {
                var asset = assets[21]; // Open position

                // The split goes through CorporateActionService rather than the capital-increase
                // and rights services used above.
                var service = new CorporateActionService();

                // assets[21] holds 61 units from CreateTransactions, and 61 × 1.5 = 91.5, which is
                // not a whole number; SettlementPrice 20 is set on the same action.
                var action = new CorporateAction
                {
                    Asset = asset,
                    Date = new DateTime(2026, 3, 1),
                    Type = CorporateActionType.RatioSplit,
                    Ratio = 1.5m,
                    SettlementPrice = 20m
                };

                service.Register(
                    portfolio,
                    action);
            }
        }
    }
}
