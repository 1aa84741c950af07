/*
 * Runs the market-data layer against the providers set up for the test run. It covers quotes from
 * the provider chain and from each provider, search, price history and historical exchange rates,
 * fundamentals, dividends, FRED series and technical indicators. It also covers the quote cache
 * with stored prices, the circuit breaker, OpenFIGI metadata, and portfolio history reconstruction
 * with its scheduler. Most calls go through shared singletons whose keys, cache and breaker
 * counters outlive a test. The "Services" collection therefore runs these tests one at a time, and
 * the breaker test resets Yahoo in a finally block.
 */
using CYSAREN.Core.Engines;
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;
using CYSAREN.Services.MarketData;
using CYSAREN.Services.MarketServices;
using CYSAREN.Services.Metadata;
using CYSAREN.Services.PortfolioServices;
using Xunit;

namespace CYSAREN.Tests;

/// <summary>Datos de mercado contra el stand-in (bash stubs/with-standins.sh dotnet test …).</summary>
[Collection("Services")]
public sealed class MarketDataTests
{
    public MarketDataTests()
    {
        // xUnit builds a new instance for each test, so the keys are set on the shared key service
        // before every test.
        foreach (var name in new[] { "TwelveData", "Finnhub", "Alpha Vantage", "EOD Historical Data", "FRED" })
            ProviderKeyService.Instance.SetKey(name, "test-key");
    }

    /// <summary>
    /// Shorthand for the history service, which several tests use as the reference for quotes and
    /// prices.
    /// </summary>
    private static Task<IReadOnlyList<HistoricalPrice>> History(string ticker, DateTime from, DateTime to)
        => new HistoricalMarketDataService().GetHistoryAsync(ticker, from, to);

    [Fact]
    public async Task Quote_FirstProviderAnswers_EachProviderAgrees_UnknownFails()
    {
        var quote = await MarketDataService.Instance.GetQuoteAsync("AAPL", true);
        Assert.True(quote.Success);
        // With no failures recorded, the chain answers from Yahoo Finance first.
        Assert.Equal("Yahoo Finance", quote.Provider);
        Assert.Equal(("USD", "US0378331005"), (quote.Currency, quote.Isin));

        var last = (await History("AAPL", DateTime.Today.AddDays(-10), DateTime.Today))[^1].Close;
        // The quote's last price equals the latest close in recent history.
        Assert.Equal(last, quote.LastPrice);

        IMarketDataProvider[] providers =
            [new YahooFinanceProvider(), new TwelveDataProvider(), new FinnhubProvider(), new AlphaVantageProvider(), new EodHdProvider()];
        foreach (var provider in providers)
        {
            var own = await provider.GetQuoteAsync("AAPL");
            Assert.True(own is { Success: true }, provider.Name);
            // Every provider must return the same last price and previous close as the chain for
            // this ticker.
            Assert.Equal((quote.LastPrice, quote.PreviousClose), (own.LastPrice, own.PreviousClose));
            Assert.Equal(provider.Name, own.Provider);
            // An unknown ticker may give null or an unsuccessful quote, and ?? false treats both
            // as failure.
            Assert.False((await provider.GetQuoteAsync("ZZZZ"))?.Success ?? false, provider.Name);
        }

        // Finnhub completa la cotización con el perfil del ticker sin sufijo; uno solo numérico (Tokio) conserva sus cifras.
        var toyota = await new FinnhubProvider().GetQuoteAsync("7203.T");
        Assert.Equal(("JP3633400001", "JPY"), (toyota?.Isin, toyota?.Currency));

        // Un ticker inexistente no cuenta como fallo de los proveedores: tras tres, Yahoo sigue cotizando.
        for (var i = 0; i < 3; i++)
            Assert.False((await MarketDataService.Instance.GetQuoteAsync("ZZZZ", true)).Success);
        // Three misses, the same count that opens the breaker in the cache test, still leave Yahoo
        // answering.
        Assert.Equal("Yahoo Finance", (await MarketDataService.Instance.GetQuoteAsync("AAPL", true)).Provider);
    }

    [Fact]
    public async Task Search_Yahoo_AlphaVantage_Finnhub()
    {
        // Each search must contain the expected ticker, with its currency or type checked as well.
        Assert.Contains(await new AlphaVantageProvider().SearchAsync("Santander"), r => r.Ticker == "SAN.MC" && r.Currency == "EUR");
        Assert.Contains(await new YahooFinanceProvider().SearchAsync("apple"), r => r.Ticker == "AAPL" && r.Type == "EQUITY");
        Assert.Contains(await new FinnhubProvider().SearchAsync("Microsoft"), r => r.Ticker == "MSFT");
    }

    [Fact]
    public async Task History_ForRange_And_FxRateOnDate()
    {
        var from = new DateTime(2024, 1, 1);
        var to = new DateTime(2024, 3, 31);
        var history = await History("MSFT", from, to);
        // A quarter of trading days gives more than 55 rows.
        Assert.True(history.Count > 55);
        Assert.All(history, h => Assert.InRange(h.Date, from, to));
        // Rows come sorted by ascending date.
        Assert.Equal(history.OrderBy(h => h.Date).Select(h => h.Date), history.Select(h => h.Date));
        // Every row keeps its close between low and high and has a positive volume.
        Assert.All(history, h => Assert.True(h.Low <= h.Close && h.Close <= h.High && h.Volume > 0));

        // Sábado: vale el último cierre anterior.
        var saturday = new DateTime(2024, 3, 16);
        var eurUsd = (await History("EURUSD=X", saturday.AddDays(-7), saturday))[^1].Close;
        // Currency codes match regardless of case, and the rate is the last close of the week
        // before the Saturday.
        Assert.Equal(eurUsd, await CurrencyExchangeService.Instance.GetHistoricalRateAsync("eur", "USD", saturday));
        // The reverse direction gives the reciprocal, to three decimals.
        Assert.Equal(1m / eurUsd, await CurrencyExchangeService.Instance.GetHistoricalRateAsync("USD", "EUR", saturday), 3);
        // The same currency on both sides gives exactly 1.
        Assert.Equal(1m, await CurrencyExchangeService.Instance.GetHistoricalRateAsync("EUR", "EUR", saturday));
    }

    [Fact]
    public async Task Fundamentals_Dividends_FredMacroLine()
    {
        var alphaVantage = new AlphaVantageProvider();
        var msft = await alphaVantage.GetFundamentalSnapshotAsync("MSFT");
        // Market cap, P/E and dividend rate must all be positive for this ticker.
        Assert.True(msft.Financials.MarketCap > 0 && msft.Financials.TrailingPE > 0 && msft.Dividends.DividendRate > 0);
        Assert.True(msft.Financials.FiftyTwoWeekLow < msft.Financials.FiftyTwoWeekHigh);
        // TotalAnalysts and NumberOfAnalystOpinions must carry the same count.
        Assert.Equal(msft.Consensus.TotalAnalysts, msft.Consensus.NumberOfAnalystOpinions);
        Assert.True(msft.Consensus.TargetMeanPrice > 0 && msft.Consensus.SpanishLabel != "Sin datos");
        // For SPY the snapshot comes back as null.
        Assert.Null(await alphaVantage.GetFundamentalSnapshotAsync("SPY"));

        var dividends = await new EodHdProvider().GetDividendHistoryAsync("AAPL");
        Assert.NotEmpty(dividends);
        // Dividends arrive newest first.
        Assert.Equal(dividends.OrderByDescending(d => d.Date).Select(d => d.Date), dividends.Select(d => d.Date));
        Assert.All(dividends, d => Assert.True(d.Amount > 0 && d.Currency == "USD"));

        var tenYear = await FredDataService.Instance.GetLatestObservationAsync(FredDataService.Series.Treasury10Y);
        Assert.NotNull(tenYear);
        // The latest observation may not be dated after today.
        Assert.True(tenYear.Value > 0 && tenYear.Date <= DateTime.Today);
        var line = await FredDataService.Instance.BuildMacroContextLineAsync();
        // The macro line prints the ten-year value with two decimals (N2), so it must show the
        // same value the series lookup returned.
        Assert.Contains($"10 años {tenYear.Value:N2}%", line);
        // An unknown series gives null rather than throwing.
        Assert.Null(await FredDataService.Instance.GetLatestObservationAsync("NO_SUCH_SERIES"));
    }

    [Fact]
    public async Task TechnicalIndicators_OnHistory()
    {
        // About eighteen months of history, so the one-year return can be computed.
        var history = await History("AAPL", DateTime.Today.AddDays(-550), DateTime.Today);
        var closes = history.Select(h => h.Close).ToList();

        var performance = TechnicalIndicatorCalculator.CalculatePerformance(history);
        // The one-week baseline is the last close at least seven days before the latest date, so a
        // gap without trading falls back to the close before it.
        var weekAgo = history.Last(h => h.Date <= history[^1].Date.AddDays(-7)).Close;
        Assert.Equal((closes[^1] - weekAgo) / weekAgo * 100m, performance.Return1W);
        Assert.NotNull(performance.Return1Y);

        var series = TechnicalIndicatorCalculator.CalculateSeries(history);
        Assert.Equal(history.Count, series.Count);
        Assert.Equal(closes.TakeLast(20).Average(), series[^1].Sma20);
        // Index 18 has only 19 closes up to it, so the 20-day average is null there.
        Assert.Null(series[18].Sma20);

        var paranoia = TechnicalIndicatorCalculator.CalculateParanoiaSnapshot(history);
        // The snapshot matches the last row of the series.
        Assert.Equal((series[^1].Paranoia, series[^1].ParanoiaFilter), (paranoia.Value, paranoia.Filter));

        var indicators = TechnicalIndicatorCalculator.Calculate(history);
        Assert.Equal(12, indicators.Rows.Count);
        // Each of the 12 rows counts as exactly one of buy, neutral or sell.
        Assert.Equal(12, indicators.BuyCount + indicators.NeutralCount + indicators.SellCount);
        Assert.Equal(TechnicalIndicatorCalculator.CombineSignal(indicators.BuyCount, indicators.NeutralCount, indicators.SellCount),
            indicators.OverallSignal);
        // Ten points are too few, so the result is null.
        Assert.Null(TechnicalIndicatorCalculator.Calculate(history.Take(10).ToList()));
    }

    [Fact]
    public async Task StoredPrices_MarketCache_CircuitBreaker()
    {
        // La cotización en vivo queda en la caché (clave recortada) y, con la clave de servicio, en la tabla colectiva.
        var live = await MarketDataService.Instance.GetQuoteAsync(" msft ", true);
        // The ticker is trimmed and upper-cased before it is used as the cache key.
        Assert.True(MarketCacheService.Instance.TryGetQuote("MSFT", out var cached));
        // The cache keeps the same object, and a request that is not live returns it.
        Assert.Same(live, cached);
        Assert.Same(live, await MarketDataService.Instance.GetQuoteAsync("MSFT", false));
        // StoreQuote trims the ticker as well.
        MarketCacheService.Instance.StoreQuote(new MarketQuote { Success = true, Ticker = " spy ", LastPrice = 1m });
        Assert.True(MarketCacheService.Instance.TryGetQuote("SPY", out _));

        MarketQuote? stored = null;
        // The stored-price write happens in the background, so the test polls up to 50 times, 100
        // ms apart.
        for (var i = 0; i < 50 && stored is null; i++, await Task.Delay(100))
            stored = await StoredPriceService.Instance.TryGetAsync("msft");
        Assert.NotNull(stored);
        Assert.Equal((live.LastPrice, "USD"), (stored.LastPrice, stored.Currency));
        // Stored quotes carry a provider name starting with "CYSAREN".
        Assert.StartsWith("CYSAREN", stored.Provider);

        // RefreshAllAsync returns how many tickers it updated. A refresh cancelled by a 3 s token
        // still returns a positive count.
        Assert.True(await StoredPriceService.Instance.RefreshAllAsync() >= 3);
        // Cancelada a medias: lo ya consultado se guarda y se cuenta.
        using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
            Assert.True(await StoredPriceService.Instance.RefreshAllAsync(cancel.Token) > 0);
        Assert.NotNull(await StoredPriceService.Instance.TryGetAsync("SAN.MC"));

        // Tres fallos abren el circuito de Yahoo: la cotización sale del siguiente proveedor.
        for (var i = 0; i < 3; i++)
            CircuitBreaker.Instance.RegisterFailure("Yahoo Finance");
        // Three failures are the threshold that opens the breaker for that provider.
        try
        {
            Assert.True(CircuitBreaker.Instance.GetInfo("Yahoo Finance").IsOpen);
            var next = await MarketDataService.Instance.GetQuoteAsync("MSFT", true);
            // The next provider in the chain, TwelveData, answers with the same price.
            Assert.Equal(("TwelveData", live.LastPrice), (next.Provider, next.LastPrice));
        }
        finally
        {
            // Closes the breaker again so that later tests get Yahoo.
            CircuitBreaker.Instance.RegisterSuccess("Yahoo Finance");
        }
    }

    [Fact]
    public async Task OpenFigi_MetadataByTicker_IsinResolution_Prefetch()
    {
        var provider = new OpenFigiMetadataProvider();
        var msft = await provider.GetMetadataAsync("MSFT");
        // A lookup by ticker gives the exchange code and an empty ISIN.
        Assert.Equal(("MSFT", "US", ""), (msft.Ticker, msft.ExchangeName, msft.Isin));

        // Prefetch accepts a lower-case ISIN and a malformed entry without failing.
        await OpenFigiMetadataProvider.PrefetchIsinsAsync(["US0378331005", "es0113900j37", "short"]);
        var santander = await provider.ResolveIsinAsync("ES0113900J37");
        // The resolved ISIN comes back in upper case.
        Assert.Equal(("SAN", "SM", "ES0113900J37"), (santander.Ticker, santander.ExchangeName, santander.Isin));
        Assert.Equal("AAPL", (await provider.ResolveIsinAsync("US0378331005")).Ticker);
        // An unknown ISIN gives null.
        Assert.Null(await provider.ResolveIsinAsync("XS0000000000"));
    }

    [Fact]
    public async Task PortfolioHistory_TodaySnapshot_Scheduler_Reconstruction()
    {
        var apple = new Asset { Ticker = "AAPL", Currency = "USD", Type = AssetType.Stock };
        var portfolio = new Portfolio { BaseCurrency = "USD" };
        // Local helper bound to the single asset.
        Transaction Tx(TransactionType type, string date, decimal quantity, decimal price)
            => new() { Asset = apple, Type = type, Date = DateTime.Parse(date), Quantity = quantity, Price = price };
        portfolio.Transactions.Add(Tx(TransactionType.Buy, "2025-01-06", 10, 200));
        // The dividend row carries quantity 10 and price 0, and it must not change the quantity
        // held.
        portfolio.Transactions.Add(Tx(TransactionType.Dividend, "2025-02-14", 10, 0));
        portfolio.Transactions.Add(Tx(TransactionType.Sell, "2025-03-03", 4, 230));
        portfolio.Transactions.Add(Tx(TransactionType.Buy, "2025-05-05", 5, 120));
        portfolio.CorporateActions.Add(new CorporateAction
        {
            Asset = apple, Type = CorporateActionType.Split, Date = new DateTime(2025, 4, 1), Ratio = 2
        });

        // Posiciones a una fecha: la venta resta, el dividendo no; el split dobla lo que había, no la compra posterior.
        var reconstruction = new PortfolioHistoricalReconstructionService();
        // At the evaluation date the count is 10 bought, 4 sold, 6 split into 12, then 5 more: 17.
        var atDate = await reconstruction.GetPositionsAtDateAsync(portfolio, new DateTime(2025, 6, 1));
        var position = Assert.Single(atDate.Positions);
        Assert.Equal(17m, position.Quantity);
        var junePrice = (await History("AAPL", new DateTime(2025, 5, 20), new DateTime(2025, 6, 1)))[^1];
        // The price and its date are the last close on or before the evaluation date.
        Assert.Equal((junePrice.Date, junePrice.Close), (position.PriceDate, position.Price));
        // Before the last buy, only the 12 shares from the split are held.
        Assert.Equal(12m, (await reconstruction.GetPositionsAtDateAsync(portfolio, new DateTime(2025, 4, 15))).Positions[0].Quantity);

        // Reconstruction writes snapshots into History and stores the fetched closes in the
        // portfolio's price history.
        await reconstruction.ReconstructAsync(portfolio, new DateTime(2025, 1, 1), new DateTime(2025, 6, 30));
        var snapshot = portfolio.History.Single(s => s.Date == junePrice.Date);
        Assert.Equal(17m * junePrice.Close, snapshot.MarketValue);
        Assert.Contains(portfolio.GetAssetPriceHistory(apple.Id), p => p.Date == junePrice.Date && p.Close == junePrice.Close);

        // Foto de hoy con la cotización en vivo, y el programador que la lanza.
        new PortfolioEngine().Rebuild(portfolio);
        // Positions are rebuilt first. UpdateTodayAsync then values them at the live quote, and
        // that quote must appear as the asset's LastPrice.
        var quote = await MarketDataService.Instance.GetQuoteAsync("AAPL", false);
        await new PortfolioHistoryService().UpdateTodayAsync(portfolio);
        Assert.Equal(quote.LastPrice, apple.LastPrice);
        var today = portfolio.History.Single(s => s.Date == DateTime.Today);
        Assert.Equal(17m * quote.LastPrice, today.MarketValue);

        // Today's snapshot is removed so the scheduler's own write can be detected.
        portfolio.History.Remove(today);
        using var scheduler = new PortfolioHistoryScheduler(portfolio);
        // Start triggers the update in the background, and the loop waits up to 150 × 100 ms for
        // it.
        scheduler.Start();
        for (var i = 0; i < 150 && !portfolio.History.Any(s => s.Date == DateTime.Today); i++)
            await Task.Delay(100);
        // The scheduler must produce the same value as the direct update.
        Assert.Contains(portfolio.History, s => s.Date == DateTime.Today && s.MarketValue == today.MarketValue);
    }
}
