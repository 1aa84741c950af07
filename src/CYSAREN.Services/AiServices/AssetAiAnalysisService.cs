/*
 * Builds an AI investment analysis and a dividend analysis for one asset, each first looked up in
 * a shared Supabase cache row keyed by the upper-cased ticker and accepted only if under 12 hours
 * old. Without local AI keys the work goes to a remote server endpoint with the session token.
 * Otherwise the quota is checked, and prices, indicators, fundamentals and macro context go into a
 * prompt. Gemini with search grounding is tried before a Tavily-context path that prefers
 * DeepSeek. Parsed results count against the quota and are written back to the cache, with one
 * retry after a session refresh on HTTP 401.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using CYSAREN.Domain.Entities;
using CYSAREN.Services.Accounts;
using CYSAREN.Services.Accounts.Supabase;
using CYSAREN.Services.AssetServices;
using CYSAREN.Services.MarketData;
using CYSAREN.Services.Settings;
using CYSAREN.Services.SystemServices;

namespace CYSAREN.Services.AiServices;

/// <summary>
/// Each instance owns its own AI, search and price-history clients, while the HTTP clients, the
/// default entitlements and the Gemini grounding flag are static and so shared by every instance in
/// the process.
/// </summary>
public sealed class AssetAiAnalysisService
{
    /// <summary>
    /// Used whenever a caller passes no entitlement service; being static, one
    /// LocalEntitlementService instance tracks the quota for all such calls.
    /// </summary>
    private static readonly IEntitlementService _defaultEntitlements = new LocalEntitlementService();
    /// <summary>
    /// Only reached through GenerateTextPreferringDeepSeekAsync, as the last generator when
    /// DeepSeek has no key or throws.
    /// </summary>
    private readonly AiTextClient _ai = new AiTextClient();
    /// <summary>
    /// Shared by BuildWebContextAsync and BuildDividendWebContextAsync; each builds a different
    /// query, result count and time window.
    /// </summary>
    private readonly TavilyClient _tavily = new TavilyClient();
    /// <summary>
    /// Source of the roughly 550 calendar days of prices that GetHistoryAsync requests for the
    /// technical indicators.
    /// </summary>
    private readonly HistoricalMarketDataService _historicalData = new HistoricalMarketDataService();

    // Mismo criterio que la caché del consenso/dividendos de analistas — la
    // recomendación y las notas citan información de mercado reciente que
    // conviene refrescar a diario, sin llamar a la IA en cada arranque.
    private const int AnalysisCacheTtlHours = 12;

    // null = aún no se sabe si el grounding de búsqueda de Gemini está disponible;
    // false = el nivel gratuito de Gemini lo rechazó y no se vuelve a intentar.
    private static bool? _geminiGroundingAvailable;

    // Client dedicado a supabase.co (donde vive la cache de análisis de IA),
    // separado de `ApiHttp` (ViewModel a nivel de aplicación, orientado a
    // financialmodelingprep.com) — ninguno reutiliza nunca `BaseAddress` entre
    // orígenes distintos.
    private static readonly HttpClient _supabaseHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(20),
    };

    // Client para el análisis delegado al servidor (RemoteApiConfig), con más
    // margen de tiempo porque allí se genera la respuesta completa de la IA.
    private static readonly HttpClient _proxyHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(60),
    };

    /// <summary>
    /// The `as` cast yields null when the current account service is not a SupabaseAccountService,
    /// so every caller has to treat a missing token as "no session".
    /// </summary>
    private static string? CurrentAccessToken() =>
        (AppAccountServices.Account as SupabaseAccountService)?.Session.AccessToken;

    // Análisis delegado al servidor (RemoteApiConfig) cuando no hay claves de IA
    // locales y sí hay sesión autenticada. null = sin sesión o no se pudo
    // obtener/analizar nada desde el proxy — aviso silencioso, igual que el resto
    // de timeouts de esta clase.
    private static async Task<AssetAiAnalysis?> TryAnalyzeViaProxyAsync(Asset asset, CancellationToken cancellationToken)
    {
        var token = CurrentAccessToken();
        // With no session token the server endpoint is never called, so callers get null and
        // AnalyzeAsync goes on to throw its "service not available" error.
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        try
        {
            // Only ticker, name and market are sent; none of the price history, indicators or
            // market snapshot that AnalyzeAsync gathers locally is part of this request.
            var request = new HttpRequestMessage(HttpMethod.Post, RemoteApiConfig.BaseUrl + "/api/ai/asset-analysis")
            {
                Content = JsonContent.Create(new { ticker = asset.Ticker, name = asset.Name, market = asset.Market }),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The 60-second client timeout and any caller cancellation surface as exceptions that
            // the catch below turns into null, so cancellation does not propagate from here.
            using var response = await _proxyHttp.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            // ReadFromJsonAsync without options uses web defaults (camelCase, case-insensitive
            // names); a JSON body of `null` also comes back as null and is handled like a failure.
            return await response.Content.ReadFromJsonAsync<AssetAiAnalysis>(cancellationToken);
        }
        catch (Exception)
        {
            // Any failure, including malformed JSON or a network error, becomes null; the caller
            // turns null into InvalidOperationException.
            return null;
        }
    }

    // Mismo fallback que TryAnalyzeViaProxyAsync de arriba, para el análisis
    // de dividendos de un valor — null = no se pudo (degradación silenciosa,
    // mismo contrato que el resto de timeouts de esta clase).
    private static async Task<AssetDividendAnalysis?> TryAnalyzeDividendsViaProxyAsync(
        Asset asset, CancellationToken cancellationToken)
    {
        var token = CurrentAccessToken();
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        try
        {
            // Same request shape as the analysis call, sent to the dividend endpoint and read back
            // as AssetDividendAnalysis.
            var request = new HttpRequestMessage(HttpMethod.Post, RemoteApiConfig.BaseUrl + "/api/ai/dividend-analysis")
            {
                Content = JsonContent.Create(new { ticker = asset.Ticker, name = asset.Name, market = asset.Market }),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Shares the 60-second proxy client, so a timeout here also ends in the catch below
            // and returns null.
            using var response = await _proxyHttp.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            return await response.Content.ReadFromJsonAsync<AssetDividendAnalysis>(cancellationToken);
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Devuelve null si no hay fila, la fila tiene más de AnalysisCacheTtlHours horas, la llamada
    // falla (token caducado, RLS, red, tabla inexistente), el JSON guardado ya no se puede
    // deserializar o no trae fecha de generación — en todos esos casos la llamada normal a la IA
    // de abajo se encarga igual, sin bloquear nada (mismo aviso silencioso/degradación que
    // rss-proxy-architecture.md, como ya hace cada timeout de proveedor de esta aplicación).
    private static async Task<AssetAiAnalysis?> TryLoadAnalysisFromSupabaseAsync(string ticker, CancellationToken cancellationToken)
    {
        try
        {
            // PostgREST query: filter `ticker=eq.<value>`, fetch only the two needed columns and
            // at most one row. The ticker is URL-escaped, so a symbol such as "A&B" is sent as
            // "A%26B" and cannot break the query string.
            var url = $"{SupabaseAppConfig.Default.Url}/rest/v1/asset_ai_analysis_cache" +
                $"?ticker=eq.{Uri.EscapeDataString(ticker)}&select=data,generated_at&limit=1";

            var request = new HttpRequestMessage(HttpMethod.Get, url);
            var accessToken = CurrentAccessToken();
            // Without a signed-in user the publishable key is sent as the bearer, so the cache
            // read is still attempted anonymously instead of being skipped.
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer", string.IsNullOrEmpty(accessToken) ? SupabaseAppConfig.Default.PublishableKey : accessToken);
            request.Headers.Add("apikey", SupabaseAppConfig.Default.PublishableKey);

            using var response = await _supabaseHttp.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            // PostgREST answers with a JSON array; an empty array means no cached row for this
            // ticker and is treated as a miss.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            if (document.RootElement.ValueKind != JsonValueKind.Array || document.RootElement.GetArrayLength() == 0)
            {
                return null;
            }

            var row = document.RootElement[0];

            // AssumeUniversal plus AdjustToUniversal makes a timestamp without offset count as UTC
            // and converts one with an offset, e.g. "10:00+02:00" becomes 08:00 UTC. A non-string
            // value makes GetString throw, which the outer catch turns into null.
            if (!row.TryGetProperty("generated_at", out var generatedAtElement) ||
                !DateTime.TryParse(generatedAtElement.GetString(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var generatedAtUtc))
            {
                return null;
            }
            // Age is measured from the row's generated_at. A row written 13 hours ago is a miss
            // (13 > 12), while one exactly 12 hours old still counts as fresh because the test is
            // strictly greater.
            if (DateTime.UtcNow - generatedAtUtc > TimeSpan.FromHours(AnalysisCacheTtlHours))
            {
                return null;
            }

            if (!row.TryGetProperty("data", out var dataElement))
            {
                return null;
            }

            // Web options match the defaults JsonContent.Create uses when PostAnalysisCacheAsync
            // stores the row, so property names round-trip in the same camelCase form.
            var cached = JsonSerializer.Deserialize<AssetAiAnalysis>(dataElement.GetRawText(), JsonSerializerOptions.Web);
            // A payload whose own GeneratedAtUtc is the default value is rejected even when the
            // row's generated_at is fresh, so AnalyzeAsync then generates a new analysis.
            if (cached is null || cached.GeneratedAtUtc == default)
            {
                return null;
            }

            return cached;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Upsert: `on_conflict=ticker` together with `resolution=merge-duplicates` makes PostgREST
    /// overwrite the existing row for the ticker instead of failing on the duplicate key, and
    /// `return=minimal` asks for no response body. generated_at is the write time, so cache age
    /// runs from the save rather than from analysis.GeneratedAtUtc. The caller owns and disposes
    /// the returned response.
    /// </summary>
    private static async Task<HttpResponseMessage> PostAnalysisCacheAsync(string token, string ticker, AssetAiAnalysis analysis, CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(HttpMethod.Post,
            SupabaseAppConfig.Default.Url + "/rest/v1/asset_ai_analysis_cache?on_conflict=ticker")
        {
            Content = JsonContent.Create(new[]
            {
                new { ticker, data = analysis, generated_at = DateTime.UtcNow },
            }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Add("apikey", SupabaseAppConfig.Default.PublishableKey);
        request.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");

        return await _supabaseHttp.SendAsync(request, cancellationToken);
    }

    // La escritura no es bloqueante para quien consume el análisis — simplemente no
    // pasa nada si no se puede guardar (token caducado tras el reintento de
    // RefreshSessionAsync, RLS, red...), igual que ya hace
    // PublicExternalLinkService.TrySaveLinksToSupabaseAsync. Si el token de acceso de
    // esta sesión ha caducado (HTTP 401) mientras la aplicación seguía abierta, se
    // refresca la sesión y se reintenta una vez.
    private static async Task TrySaveAnalysisToSupabaseAsync(string ticker, AssetAiAnalysis analysis, CancellationToken cancellationToken)
    {
        // Writes need a signed-in Supabase session; unlike the reads, there is no fallback to the
        // publishable key, so anonymous use never fills the cache.
        var accountService = AppAccountServices.Account as SupabaseAccountService;
        var accessToken = accountService?.Session.AccessToken;
        if (string.IsNullOrEmpty(accessToken))
        {
            return;
        }

        try
        {
            // A non-2xx status returns normally rather than throwing, which is what lets the 401
            // check below inspect it.
            using var response = await PostAnalysisCacheAsync(accessToken, ticker, analysis, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                return;
            }

            // Token caducado (HTTP 401): mismo patrón que
            // SupabaseHistoricalMarketDataCacheService.TrySave — refrescar la
            // sesión y reintentar antes de rendirse.
            if (response.StatusCode == HttpStatusCode.Unauthorized && accountService is not null
                && await accountService.RefreshSessionAsync())
            {
                // The token is read again from Session because RefreshSessionAsync returned true;
                // only this single retry is made, and its failure is not retried further.
                using var retryResponse = await PostAnalysisCacheAsync(accountService.Session.AccessToken, ticker, analysis, cancellationToken);
                if (retryResponse.IsSuccessStatusCode)
                {
                    return;
                }
                await retryResponse.Content.ReadAsStringAsync(cancellationToken); // ignorar: solo es una caché
                return;
            }

            await response.Content.ReadAsStringAsync(cancellationToken); // ignorar: solo es una caché
        }
        catch (Exception)
        {
            // Ignorar: solo es una caché.
        }
    }

    /// <summary>
    /// Order: cache, then server endpoint when no local keys, then quota check, data gathering,
    /// Gemini, the Tavily/DeepSeek fallback, quota registration and cache write. Cache hits and
    /// proxy results return before any quota call. Throws ArgumentNullException for a null asset
    /// and InvalidOperationException when neither local keys nor the proxy give a result; errors
    /// from the fallback generator reach the caller unhandled.
    /// </summary>
    public async Task<AssetAiAnalysis> AnalyzeAsync(
        Asset asset,
        CancellationToken cancellationToken = default,
        AppLanguage? language = null,
        Accounts.IEntitlementService? entitlements = null)
    {
        ArgumentNullException.ThrowIfNull(asset);
        var quota = entitlements ?? _defaultEntitlements;

        // Normalizing means " san " and "SAN" share one cache row, and the same key is used for
        // reading and writing. A null or blank ticker gives "", which skips both the cache read
        // here and the cache write at the end.
        var cacheTicker = asset.Ticker?.Trim().ToUpperInvariant() ?? string.Empty;

        // Cache compartida en Supabase primero (tabla asset_ai_analysis_cache, <= 12 h): evita
        // volver a llamar a ninguna IA por un valor que acaba de calcularse desde otro puesto
        // (escritorio/Android/cuenta distinta).
        if (!string.IsNullOrEmpty(cacheTicker))
        {
            var cachedAnalysis = await TryLoadAnalysisFromSupabaseAsync(cacheTicker, cancellationToken);
            if (cachedAnalysis is not null)
            {
                return cachedAnalysis;
            }
        }

        // Sin claves locales (caso habitual en navegador): el análisis se resuelve en el
        // servidor (TryAnalyzeViaProxyAsync) en vez de fallar nada más empezar porque
        // AiTextClient.HasApiKey es false.
        if (!AiTextClient.HasApiKey)
        {
            // Only reached without local AI keys, so the quota object passed in is never consulted
            // on this path.
            var proxyFallback = await TryAnalyzeViaProxyAsync(asset, cancellationToken);
            if (proxyFallback is not null)
            {
                return proxyFallback;
            }

            throw new InvalidOperationException(
                "Servicio de IA no disponible en este momento. Inténtalo más tarde o, si es la versión de escritorio, configura al menos una clave en Configuración > Inteligencia Artificial.");
        }

        // Checked after the cache and proxy paths, so only analyses actually generated on this
        // device go through the quota.
        quota.EnsureAssetQuota();

        // The history covers about 550 days so long moving averages have enough sessions. The
        // summary and chart below see only the last 365 calendar days, while the indicator
        // calculations get the full history.
        var history = await GetHistoryAsync(asset, cancellationToken);
        const int displayWindowDays = 365;
        var displayFrom = DateTime.Today.AddDays(-displayWindowDays);
        // For example, when the history starts 550 days back, only the points from 365 days back
        // onward stay in this list.
        var pricesInWindow = history.Where(h => h.Date >= displayFrom).ToList();

        // Receives only the windowed prices, so its change, high and low figures describe at most
        // the last 365 days.
        var technicalSummary = BuildTechnicalSummary(asset, pricesInWindow);
        var technicalIndicators = TechnicalIndicatorCalculator.Calculate(history);
        var technicalSeries = TechnicalIndicatorCalculator.CalculateSeries(history);
        // Indicator values are computed over the full history and only afterwards trimmed to the
        // window, so the first charted points already have warmed-up averages.
        var priceSeriesInWindow = technicalSeries.Where(p => p.Date >= displayFrom).ToList();
        var performance = TechnicalIndicatorCalculator.CalculatePerformance(history);
        var paranoia = TechnicalIndicatorCalculator.CalculateParanoiaSnapshot(history);
        if (paranoia is not null)
        {
            // The text appended to technicalSummary is both sent in the prompt and stored in the
            // result, so the model and the user see the same figures.
            technicalSummary += $" Índice Paranoia (indicador de comunidad de " +
                $"TradingView, no oficial — RSI27+razón EMA6/EMA60+" +
                $"estocástico70 ponderados): {paranoia.Value:N3} frente " +
                $"a su filtro {paranoia.Filter:N3} → señal {paranoia.Signal}.";
        }
        if (technicalIndicators is not null)
        {
            technicalSummary += $" Señal técnica global (voto conjunto de los 12 " +
                $"indicadores técnicos calculados — medias móviles, " +
                $"RSI, MACD, estocástico, Williams, índice direccional, " +
                $"canal de materias primas, Paranoia, etc.): {technicalIndicators.OverallSignal} " +
                $"({technicalIndicators.BuyCount} Compra / {technicalIndicators.NeutralCount} Neutral / {technicalIndicators.SellCount} Venta).";
        }
        // A snapshot that is missing, or whose consensus, dividends and financials are all null,
        // counts as empty and triggers the fallback chain below.
        var marketSnapshot = await new AnalystConsensusService()
            .GetMarketSnapshotAsync(asset.Ticker ?? "", cancellationToken);
        if (marketSnapshot is null || marketSnapshot.Consensus is null && marketSnapshot.Dividends is null && marketSnapshot.Financials is null)
        {
            // The `??` chain stops at the first non-null result: the catalog cache, then each
            // provider in turn, is awaited only if the previous one returned null. If all of them
            // return null, the original (possibly null or empty) snapshot is kept.
            marketSnapshot = await AssetCatalogService.Instance.TryGetCachedFundamentalsAsync(asset.Ticker ?? string.Empty)
                ?? await new FinancialModelingPrepProvider().GetFundamentalSnapshotAsync(asset.Ticker ?? string.Empty)
                ?? await new AlphaVantageProvider().GetFundamentalSnapshotAsync(asset.Ticker ?? string.Empty)
                ?? marketSnapshot;
        }
        var analystConsensus = marketSnapshot?.Consensus;
        var dividendData = marketSnapshot?.Dividends;
        var financialHighlights = marketSnapshot?.Financials;

        AssetDividendAnalysis? cachedDividendAnalysis = null;
        // Sin datos de dividendos de los proveedores de mercado: se intenta primero
        // la caché compartida del análisis de dividendos y, si no hay nada útil, el
        // análisis propio de abajo en vez de omitir dividendos.
        if ((dividendData is null || !dividendData.HasData) && !string.IsNullOrEmpty(cacheTicker))
        {
            cachedDividendAnalysis = await TryLoadDividendAnalysisFromSupabaseAsync(cacheTicker, cancellationToken);
            if (cachedDividendAnalysis is not null && !cachedDividendAnalysis.HasData)
            {
                cachedDividendAnalysis = null;
            }
            if (cachedDividendAnalysis is null)
            {
                try
                {
                    // AnalyzeDividendsAsync repeats the cache read and, when it generates, calls
                    // EnsureAssetQuota and RegisterAssetAnalysis on the same quota object. So one
                    // asset analysis can register two analyses, and a quota exception there is
                    // swallowed by the catch below.
                    var dividendAnalysis = await AnalyzeDividendsAsync(asset, cancellationToken, language, quota);
                    if (dividendAnalysis.HasData)
                    {
                        cachedDividendAnalysis = dividendAnalysis;
                    }
                }
                catch (Exception)
                {
                    // No es imprescindible — el análisis principal puede salir
                    // sin datos de dividendos (p. ej. acción sin información de
                    // dividendos disponible).
                }
            }
        }

        // Appended only when at least one analyst is counted; the target price part is added only
        // when a mean target exists, e.g. ", precio objetivo medio 12.50".
        if (analystConsensus is not null && analystConsensus.TotalAnalysts > 0)
        {
            technicalSummary += $" Consenso de {analystConsensus.TotalAnalysts} analistas " +
                $"reales (Yahoo Finance): {analystConsensus.SpanishLabel}" +
                (analystConsensus.TargetMeanPrice is not null
                    ? $", precio objetivo medio {analystConsensus.TargetMeanPrice.Value:N2}"
                    : "") + ".";
        }

        // These flags add the financialHighlightsSummary and analystConsensusSummary fields to the
        // requested JSON only when the providers left those sections empty.
        var needFinancialHighlights = financialHighlights is null || !financialHighlights.HasData;
        var needAnalystConsensus = analystConsensus is null || analystConsensus.TotalAnalysts == 0;

        var macroContext = await FredDataService.Instance.BuildMacroContextLineAsync(cancellationToken);
        // Reference price for the dividend description: the last close of the full technical
        // series, or asset.LastPrice when the series is empty.
        var dividendContext = PortfolioAiAnalysisService.DescribeDividendData(dividendData, cachedDividendAnalysis, technicalSeries.Count > 0 ? technicalSeries[^1].Close : asset.LastPrice);
        AssetAiAnalysis? analysis = null;

        // Gemini lo primero — motor principal de grounding de búsqueda de esta
        // aplicación; la búsqueda propia (Tavily, BuildWebContextAsync) actúa solo
        // de respaldo si Gemini falla (clave ausente, cuota agotada, timeout —
        // mismo patrón de degradación silenciosa de esta clase).
        if (GeminiClient.HasApiKey && _geminiGroundingAvailable != false)
        {
            try
            {
                // An empty webContext makes BuildAssetAnalysisPrompt ask the model to run its own
                // search instead of citing a web context block.
                var (systemInstructionGemini, userPromptGemini) = BuildAssetAnalysisPrompt(
                    asset, technicalSummary, paranoia, webContext: "",
                    macroContext,
                    needFinancialHighlights, needAnalystConsensus, language, dividendContext);
                var rawGemini = await new GeminiClient().GenerateAsync(
                    userPromptGemini, systemInstructionGemini, requireJsonObject: true,
                    useSearchGrounding: true, cancellationToken);
                // Set before parsing; ParseResponse catches JsonException itself, so a non-JSON
                // reply still yields an analysis here rather than falling through to the fallback
                // path.
                _geminiGroundingAvailable = true;
                analysis = ParseResponse(asset.Ticker ?? string.Empty, technicalSummary, technicalIndicators, priceSeriesInWindow, performance, paranoia, analystConsensus, dividendData, financialHighlights, cachedDividendAnalysis, rawGemini);
            }
            catch (Exception ex)
            {
                // Recognised only by the message text; any other Gemini error leaves the flag
                // unchanged, so the next call tries Gemini again.
                if (ex.Message.Contains("nivel gratuito de Gemini"))
                {
                    _geminiGroundingAvailable = false;
                }
                // Otro fallo: cae al respaldo de abajo (Tavily).
            }
        }

        // Null here means Gemini had no key, was disabled by the flag, or threw.
        if (analysis is null)
        {
            var useTavily = TavilyClient.HasApiKey;
            // With a Tavily key, the web context is built and the model's own search grounding is
            // turned off. Without one, the context is empty and grounding is requested instead.
            // BuildWebContextAsync returns placeholder text on no results or errors, and that text
            // still counts as context.
            var webContext = useTavily ? await BuildWebContextAsync(asset, cancellationToken) : "";

            var (systemInstruction, userPrompt) = BuildAssetAnalysisPrompt(asset, technicalSummary, paranoia, webContext, macroContext, needFinancialHighlights, needAnalystConsensus, language, dividendContext);

            // Exceptions from this call are not caught here, so the caller sees them and the quota
            // is not registered.
            var raw = await GenerateTextPreferringDeepSeekAsync(userPrompt, systemInstruction, useSearchGrounding: !useTavily, cancellationToken);

            analysis = ParseResponse(asset.Ticker ?? string.Empty, technicalSummary, technicalIndicators, priceSeriesInWindow, performance, paranoia, analystConsensus, dividendData, financialHighlights, cachedDividendAnalysis, raw);
        }

        // Registered only after an analysis exists, so failed generations do not count.
        quota.RegisterAssetAnalysis();

        // The JSON-failure result always has an empty FundamentalSummary, so this check keeps
        // unparseable replies out of the shared cache.
        if (!string.IsNullOrEmpty(cacheTicker) && !string.IsNullOrWhiteSpace(analysis.FundamentalSummary))
        {
            await TrySaveAnalysisToSupabaseAsync(cacheTicker, analysis, cancellationToken);
        }

        return analysis;
    }

    /// <summary>
    /// DeepSeek is tried first when it has a key; its call gets no search-grounding option, so
    /// useSearchGrounding only affects the AiTextClient fallback.
    /// </summary>
    private async Task<string> GenerateTextPreferringDeepSeekAsync(string userPrompt, string systemInstruction, bool useSearchGrounding, CancellationToken cancellationToken)
    {
        if (DeepSeekClient.HasApiKey)
        {
            try
            {
                // Any DeepSeek exception is swallowed and control falls through to AiTextClient
                // with the same prompts.
                return await new DeepSeekClient().GenerateAsync(userPrompt, systemInstruction, requireJsonObject: true, cancellationToken);
            }
            catch (Exception)
            {
                // DeepSeek falló (cuota agotada, timeout, etc.) — última opción: Gemini/Tavily
                // (AiTextClient.GenerateAsync mantiene sus propios respaldos internos).
            }
        }

        // Reached when DeepSeek has no key or failed; exceptions from this call propagate to
        // AnalyzeAsync or AnalyzeDividendsAsync.
        return await _ai.GenerateAsync(userPrompt, systemInstruction, expectJson: true, useSearchGrounding, cancellationToken);
    }

    // webContext vacío si el grounding web no está disponible (respaldo de Gemini
    // si también falla — ver AnalyzeAsync): instruye al modelo a usar su propia
    // búsqueda (grounding) en vez de un bloque de contexto web que no existe.
    private static (string systemInstruction, string userPrompt) BuildAssetAnalysisPrompt(Asset asset, string technicalSummary, AssetParanoiaIndicator? paranoia, string webContext, string macroContext, bool needFinancialHighlights = false, bool needAnalystConsensus = false, AppLanguage? language = null, string dividendContext = "")
    {
        // Any non-blank string counts, including the placeholder messages BuildWebContextAsync
        // returns when Tavily finds nothing or fails.
        var hasWebContext = !string.IsNullOrWhiteSpace(webContext);
        var extraJsonFields = "";
        // The extra fields are placed just before "rationale" in the JSON schema shown to the
        // model; ParseResponse reads them whether requested or not.
        if (needFinancialHighlights)
        {
            extraJsonFields +=
                "  \"financialHighlightsSummary\": string | null (2-4 frases con las magnitudes fundamentales que encuentres REALMENTE con la búsqueda — capitalización, PER, margen, deuda, etc. — citando una cifra solo si la has visto en una fuente real; usa null si no encuentras ninguna cifra fiable, nunca inventes o aproximes),\n";
        }
        if (needAnalystConsensus)
        {
            extraJsonFields +=
                "  \"analystConsensusSummary\": string | null (1-3 frases sobre el consenso REAL de analistas que encuentres con la búsqueda — recomendación media, nº de analistas, precio objetivo si aparece citado; usa null si no encuentras cobertura de analistas para este valor, nunca inventes un consenso),\n";
        }
        // The web-context wording relies on the "[date] " prefix that BuildWebContextAsync puts on
        // each result line, so changing that prefix format means changing this text too.
        var dateInstruction = hasWebContext
            ? "Cada resultado del contexto web trae su fecha real entre corchetes al principio (p. ej. \"[2026-09-14] Título...\") — usa esa fecha TAL CUAL en \"date\" siempre que el titular venga de ahí; solo pon \"date\": null si el hecho no trae ninguna fecha en el contexto y de verdad no hay forma de situarlo en el tiempo — nunca inventes una fecha ni la vacíes solo porque cueste más trabajo."
            : "Usa tu propia búsqueda para confirmar la fecha real de cada hecho y devuélvela en \"date\" en formato YYYY-MM-DD; solo pon \"date\": null si de verdad no puedes determinar cuándo ocurrió — nunca inventes una fecha.";

        // Built in a fixed order: role, source instruction (web context or own search), JSON
        // schema with the optional fields, judgement rules, the optional Paranoia rule, the
        // sell/reduce rules, and finally the language instruction from AiPromptLanguage.
        var systemInstruction =
            "Eres un analista financiero que ayuda a revisar una posición de una cartera de inversión española. " +
            (hasWebContext
                ? "Más abajo tienes fragmentos reales de búsqueda web (\"Contexto web\") sobre la empresa — básate en ellos para lo fundamental y las noticias, no en tu conocimiento entrenado, que puede estar desactualizado. "
                : "Busca información pública reciente y fiable sobre la empresa indicada (resultados, guidance, noticias relevantes de los últimos meses, valoración frente a comparables). ") +
            "Responde EXCLUSIVAMENTE con un objeto JSON — sin texto antes ni después, sin bloque de código markdown — con esta forma exacta:\n" +
            "{\n" +
            "  \"recommendation\": \"Comprar\" | \"Mantener\" | \"Vender\",\n" +
            "  \"fundamentalSummary\": string (3-5 frases),\n" +
            "  \"news\": [ { \"text\": string, \"date\": \"YYYY-MM-DD\" | null }, ... ] (HASTA 3 noticias/hechos — SIEMPRE realmente sobre esta empresa/valor concreto, NUNCA noticias genéricas de portada, deporte u otros temas sin relación aunque sean muy recientes; de las que sí sean sobre la empresa, prioriza las MÁS RECIENTES en el tiempo — ordénalas de más nueva a más vieja y no elijas por \"importancia\" ni repitas siempre los resultados semestrales/anuales si hay algo posterior y más reciente (una venta, adquisición, nombramiento, hecho relevante a CNMV...); si no hay nada de los últimos días, incluye igualmente los hechos MÁS RECIENTES que sí conozcas sobre la empresa aunque sean de hace semanas o meses — eso es mejor que dejar la lista vacía; deja \"news\" vacío SOLO si de verdad no tienes ningún hecho real que contar sobre esta empresa concreta — nunca lo rellenes con noticias no relacionadas solo para tener algo que mostrar). " +
            dateInstruction + "\n" +
            extraJsonFields +
            "  \"rationale\": string (2-3 frases justificando la recomendación, mencionando también el riesgo/incertidumbre)\n" +
            "}\n" +
            "No inventes cifras que no puedas fundamentar con la búsqueda, pero tampoco te quedes en blanco por exceso de cautela: con una búsqueda real casi siempre hay algo que decir, aunque sea aproximado o de hace tiempo — usa \"null\"/listas vacías como ÚLTIMO recurso, no como opción por defecto. " +
            "Si la información es insuficiente o contradictoria, usa \"Mantener\" y dilo explícitamente en \"rationale\". " +
            "La \"Señal técnica global\" del contexto técnico (voto de 12 indicadores) es un dato REAL calculado, no una opinión — tu \"recommendation\" debe ser coherente con ella salvo que lo fundamental o el consenso de analistas den una razón de peso en contra; si decides ir en contra de una señal técnica global clara (p. ej. mayoría de Venta), explica ese desacuerdo explícitamente en \"rationale\". No uses \"Mantener\" como salida por defecto cuando técnica, fundamentales y consenso de analistas apuntan claramente en la misma dirección." +
            (paranoia is not null
                ? " El contexto técnico incluye la señal del índice Paranoia (indicador de comunidad, no oficial) — tenla en cuenta como un factor más al fijar \"recommendation\" y menciónala explícitamente en \"rationale\" (de acuerdo con el resto de la señal técnica, o en contra de ella si el resto pesa más)."
                : "") +
            " Si \"recommendation\" es \"Vender\" o \"rationale\" sugiere reducir la posición, aplica estas reglas y menciónalas en \"rationale\": " +
            "ANTES de sugerir reducir o vender cualquier posición, sopesa SIEMPRE: (1) dividendos anunciados pendientes — si hay una fecha ex-dividendo próxima, indica que vender antes de esa fecha supone perder ese cobro y que lo razonable sería valorarlo después de la fecha ex-dividendo; si no se te da el dato, no supongas que no existe: indica que convendría comprobar si hay un dividendo anunciado; (2) el coste fiscal aproximado de vender con plusvalía (IRPF, base del ahorro); (3) si hay minusvalía, la regla de los 2 meses (si se recompran valores homogéneos en los 2 meses anteriores o posteriores a la venta, la pérdida no se puede computar hasta vender esos valores); (4) el horizonte de inversión y la antigüedad de la posición. " +
            "La concentración en un valor se presenta como un RIESGO a vigilar, con alternativas graduales (reducir de forma escalonada en vez de todo de golpe, no reinvertir los dividendos en esa misma posición, destinar las nuevas aportaciones a otras posiciones), nunca como una orden. " +
            "Usa lenguaje de consideraciones, no órdenes de compra/venta personalizadas (no se presta asesoramiento financiero personalizado): evita imperativos como \"vende\", \"deshazte\" o \"compra\" y usa fórmulas como \"podrías valorar\" o \"a tener en cuenta\". " +
            "Redacta \"rationale\" como consideraciones, no como una orden personalizada." + AiPromptLanguage.NarrativeInstruction(language);

        // A blank sector is sent as "desconocido". The dividend block carries today's local date
        // so the model can tell past payments from pending ones, and the Tavily and macro blocks
        // are appended only when non-blank.
        var userPrompt =
            $"Valor: {asset.Ticker} — {asset.Name}\n" +
            $"Sector: {(string.IsNullOrWhiteSpace(asset.Sector) ? "desconocido" : asset.Sector)}\n" +
            $"País/Mercado: {asset.Country} / {asset.Market}\n" +
            $"Divisa: {asset.Currency}\n\n" +
            $"Contexto técnico ya calculado (no lo recalcules, coméntalo " +
            $"si aporta algo relevante junto con lo fundamental):\n{technicalSummary}" +
            (string.IsNullOrWhiteSpace(dividendContext) ? "" : $"\n\nDividendos (datos ya obtenidos; fecha de hoy {DateTime.Today:yyyy-MM-dd}): {dividendContext}") +
            (hasWebContext ? "\n\nContexto web (Tavily):\n" + webContext : "") +
            (string.IsNullOrWhiteSpace(macroContext) ? "" : "\n\n" + macroContext);

        return (systemInstruction, userPrompt);
    }

    // Igual que TryLoadAnalysisFromSupabaseAsync, sobre la tabla asset_dividend_analysis_cache:
    // null si no hay fila, está caducada o la llamada/deserialización falla.
    private static async Task<AssetDividendAnalysis?> TryLoadDividendAnalysisFromSupabaseAsync(string ticker, CancellationToken cancellationToken)
    {
        // Same request and checks as TryLoadAnalysisFromSupabaseAsync, except that the payload's
        // GeneratedAtUtc and HasData are not checked here; callers check HasData themselves.
        try
        {
            var url = $"{SupabaseAppConfig.Default.Url}/rest/v1/asset_dividend_analysis_cache" +
                $"?ticker=eq.{Uri.EscapeDataString(ticker)}&select=data,generated_at&limit=1";

            var request = new HttpRequestMessage(HttpMethod.Get, url);
            var accessToken = CurrentAccessToken();
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer", string.IsNullOrEmpty(accessToken) ? SupabaseAppConfig.Default.PublishableKey : accessToken);
            request.Headers.Add("apikey", SupabaseAppConfig.Default.PublishableKey);

            using var response = await _supabaseHttp.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            if (document.RootElement.ValueKind != JsonValueKind.Array || document.RootElement.GetArrayLength() == 0)
            {
                return null;
            }

            var row = document.RootElement[0];

            if (!row.TryGetProperty("generated_at", out var generatedAtElement) ||
                !DateTime.TryParse(generatedAtElement.GetString(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var generatedAtUtc))
            {
                return null;
            }
            if (DateTime.UtcNow - generatedAtUtc > TimeSpan.FromHours(AnalysisCacheTtlHours))
            {
                return null;
            }

            if (!row.TryGetProperty("data", out var dataElement))
            {
                return null;
            }

            // A JSON `null` in the data column deserializes to null, which callers treat the same
            // as a cache miss.
            return JsonSerializer.Deserialize<AssetDividendAnalysis>(dataElement.GetRawText(), JsonSerializerOptions.Web);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Same upsert as PostAnalysisCacheAsync, on the dividend table; the caller disposes the
    /// returned response.
    /// </summary>
    private static async Task<HttpResponseMessage> PostDividendAnalysisCacheAsync(string token, string ticker, AssetDividendAnalysis analysis, CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(HttpMethod.Post,
            SupabaseAppConfig.Default.Url + "/rest/v1/asset_dividend_analysis_cache?on_conflict=ticker")
        {
            Content = JsonContent.Create(new[]
            {
                new { ticker, data = analysis, generated_at = DateTime.UtcNow },
            }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Add("apikey", SupabaseAppConfig.Default.PublishableKey);
        request.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");

        return await _supabaseHttp.SendAsync(request, cancellationToken);
    }

    // Mismo contrato que TrySaveAnalysisToSupabaseAsync: no bloqueante, con un
    // reintento tras refrescar la sesión si el token ha caducado.
    private static async Task TrySaveDividendAnalysisToSupabaseAsync(string ticker, AssetDividendAnalysis analysis, CancellationToken cancellationToken)
    {
        // Writes need a signed-in session, as with the analysis cache; without a token nothing is
        // saved.
        var accountService = AppAccountServices.Account as SupabaseAccountService;
        var accessToken = accountService?.Session.AccessToken;
        if (string.IsNullOrEmpty(accessToken))
        {
            return;
        }

        try
        {
            using var response = await PostDividendAnalysisCacheAsync(accessToken, ticker, analysis, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                return;
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized && accountService is not null
                && await accountService.RefreshSessionAsync())
            {
                // One retry with the refreshed token; a second failure is dropped.
                using var retryResponse = await PostDividendAnalysisCacheAsync(accountService.Session.AccessToken, ticker, analysis, cancellationToken);
                if (retryResponse.IsSuccessStatusCode)
                {
                    return;
                }
                await retryResponse.Content.ReadAsStringAsync(cancellationToken); // ignorar: solo es una caché
                return;
            }

            await response.Content.ReadAsStringAsync(cancellationToken); // ignorar: solo es una caché
        }
        catch (Exception)
        {
            // Ignorar: solo es una caché.
        }
    }

    // Versión pública (no privada como TryLoadAnalysisFromSupabaseAsync, a propósito): AssetAnalysisPage
    // puede mostrar el análisis cacheado de FundamentalsWorker instantáneamente (tabla
    // asset_dividend_analysis_cache) sin llamar a AnalyzeDividendsAsync, porque es exactamente lo mismo
    // que AnalyzeDividendsAsync intenta leer primero de esa misma tabla como caché — solo se expone para
    // tener un punto de entrada simple sin reimplementar la lectura de Supabase en la página.
    public static async Task<AssetDividendAnalysis?> TryGetCachedDividendAnalysisAsync(
        string ticker, CancellationToken cancellationToken = default)
    {
        // A null or blank ticker returns null without any request; otherwise it is normalized
        // exactly as AnalyzeDividendsAsync normalizes its cache key, so both read the same row.
        var normalized = ticker?.Trim().ToUpperInvariant() ?? "";
        if (string.IsNullOrEmpty(normalized))
        {
            return null;
        }
        var cached = await TryLoadDividendAnalysisFromSupabaseAsync(normalized, cancellationToken);
        // Entries with HasData false are hidden, matching how AnalyzeDividendsAsync ignores them.
        return cached is not null && cached.HasData ? cached : null;
    }

    // Mismo patrón de cache compartido que la recomendación/analisis, sobre la
    // tabla `asset_dividend_analysis_cache` — la información de dividendos de un
    // valor cambia con poca frecuencia (pago/fecha ex-dividendo), así que sigue
    // evitando llamar a la IA/Tavily en cada apertura de la página, compartido
    // entre todos los usuarios (12 h vía AnalysisCacheTtlHours).
    public async Task<AssetDividendAnalysis> AnalyzeDividendsAsync(
        Asset asset,
        CancellationToken cancellationToken = default,
        AppLanguage? language = null,
        Accounts.IEntitlementService? entitlements = null)
    {
        ArgumentNullException.ThrowIfNull(asset);
        var quota = entitlements ?? _defaultEntitlements;

        // Same normalization as AnalyzeAsync; a blank ticker skips both the cache read here and
        // the cache write at the end.
        var cacheTicker = asset.Ticker?.Trim().ToUpperInvariant() ?? string.Empty;
        if (!string.IsNullOrEmpty(cacheTicker))
        {
            var cachedAnalysis = await TryLoadDividendAnalysisFromSupabaseAsync(cacheTicker, cancellationToken);
            // A cached entry without data does not end the call; a new analysis is generated and
            // may replace it.
            if (cachedAnalysis is not null && cachedAnalysis.HasData)
            {
                return cachedAnalysis;
            }
        }

        // Sin claves locales (caso habitual en navegador) la IA de esto se
        // resuelve en mi-cuenta-api, igual que AnalyzeAsync de arriba.
        if (!AiTextClient.HasApiKey)
        {
            var proxyFallback = await TryAnalyzeDividendsViaProxyAsync(asset, cancellationToken);
            if (proxyFallback is not null)
            {
                return proxyFallback;
            }

            throw new InvalidOperationException(
                "Servicio de IA no disponible en este momento. Inténtalo más tarde o, si es la versión de escritorio, configura al menos una clave en Configuración > Inteligencia Artificial.");
        }

        // Also runs when AnalyzeAsync calls this method, with the entitlement object it was given.
        quota.EnsureAssetQuota();

        // Fecha actual en UTC: la IA la usa para distinguir los pagos ya realizados
        // del próximo dividendo pendiente.
        var todayIso = DateTime.UtcNow.ToString("yyyy-MM-dd");

        AssetDividendAnalysis? dividendAnalysis = null;

        // Gemini primero, con su propio grounding de búsqueda; si falla, respaldo
        // Tavily/AiTextClient de abajo.
        if (GeminiClient.HasApiKey && _geminiGroundingAvailable != false)
        {
            try
            {
                // Empty web context, so BuildDividendPrompt tells the model to search for dividend
                // information itself.
                var (systemInstructionGemini, userPromptGemini) = BuildDividendPrompt(asset, todayIso, webContext: "", language);
                var rawGemini = await new GeminiClient().GenerateAsync(
                    userPromptGemini, systemInstructionGemini, requireJsonObject: true,
                    useSearchGrounding: true, cancellationToken);
                // Shares the static flag with AnalyzeAsync, so a free-tier rejection in either
                // analysis disables Gemini for both.
                _geminiGroundingAvailable = true;
                dividendAnalysis = ParseDividendResponse(asset.Ticker ?? string.Empty, asset.Name, rawGemini);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("nivel gratuito de Gemini"))
                {
                    _geminiGroundingAvailable = false;
                }
                // Otro fallo: cae al respaldo Tavily/AiTextClient de abajo.
            }
        }

        if (dividendAnalysis is null)
        {
            var useTavily = TavilyClient.HasApiKey;
            // Tavily's placeholder text on failure is non-blank and is still treated as web
            // context by the prompt builder.
            var webContext = useTavily ? await BuildDividendWebContextAsync(asset, cancellationToken) : "";
            var (systemInstruction, userPrompt) = BuildDividendPrompt(asset, todayIso, webContext, language);
            // Exceptions here propagate; the EODHD backfill, quota registration and cache write
            // below are then skipped.
            var raw = await GenerateTextPreferringDeepSeekAsync(userPrompt, systemInstruction, useSearchGrounding: !useTavily, cancellationToken);
            dividendAnalysis = ParseDividendResponse(asset.Ticker ?? string.Empty, asset.Name, raw);
        }

        // Backfill from EODHD (dividend history only — NOT next ex-date or estimates)
        // whenever it returns entries; the rest of the AI analysis is kept.
        try
        {
            // A non-empty EODHD history replaces the AI history entirely, keeping the first 10
            // entries in provider order with the currency stored in Note. HasData and
            // HistoryVerified are forced to true, even when the AI reply said there was no data or
            // could not be parsed. All other fields are copied from the AI result.
            var eodHdDividendHistory = await new EodHdProvider().GetDividendHistoryAsync(asset.Ticker ?? string.Empty);
            if (eodHdDividendHistory.Count > 0)
            {
                dividendAnalysis = new AssetDividendAnalysis
                {
                    Ticker = dividendAnalysis.Ticker,
                    CompanyName = dividendAnalysis.CompanyName,
                    HasData = true,
                    HistoryVerified = true,
                    History = eodHdDividendHistory
                        .Take(10)
                        .Select(e => new AssetDividendHistoryEntry { Date = e.Date, Amount = e.Amount, Note = e.Currency })
                        .ToList(),
                    NextDividend = dividendAnalysis.NextDividend,
                    PaymentPattern = dividendAnalysis.PaymentPattern,
                    ConsensusEstimate = dividendAnalysis.ConsensusEstimate,
                    News = dividendAnalysis.News,
                    Summary = dividendAnalysis.Summary,
                    GeneratedAtUtc = dividendAnalysis.GeneratedAtUtc,
                };
            }
        }
        catch (Exception)
        {
            // Ignore — keep the AI-derived history above.
        }

        // Registered even when the result has no data, because generation itself succeeded.
        quota.RegisterAssetAnalysis();

        // Results without data are not cached, so the next request for the ticker generates again.
        if (!string.IsNullOrEmpty(cacheTicker) && dividendAnalysis.HasData)
        {
            await TrySaveDividendAnalysisToSupabaseAsync(cacheTicker, dividendAnalysis, cancellationToken);
        }

        return dividendAnalysis;
    }

    /// <summary>
    /// Produces the system instruction and user prompt for the dividend analysis; todayIso appears
    /// in the instruction so the model can separate past payments from the next pending one.
    /// </summary>
    private static (string systemInstruction, string userPrompt) BuildDividendPrompt(Asset asset, string todayIso, string webContext, AppLanguage? language = null)
    {
        var hasWebContext = !string.IsNullOrWhiteSpace(webContext);
        // The rule that nextDividend must be after today is stated several times, and
        // ParseDividendResponse enforces it again on the parsed result.
        var systemInstruction =
            "Eres un analista financiero especializado en dividendos, ayudando a un inversor particular español. " +
            $"HOY es {todayIso}. " +
            (hasWebContext
                ? "Más abajo tienes fragmentos reales de búsqueda web (\"Contexto web\") sobre la empresa — básate en ellos, no en tu conocimiento entrenado, que puede estar desactualizado. "
                : "Busca información pública reciente y fiable sobre los dividendos de la empresa indicada. ") +
            "IMPORTANTE sobre fechas: \"nextDividend\" es el PRÓXIMO pago PENDIENTE — su fecha debe ser POSTERIOR a hoy (" + todayIso + "). Si el contexto web solo menciona una fecha de pago/ex-dividendo anterior a hoy, esa fecha NO es el próximo dividendo: es un pago YA REALIZADO — inclúyela en \"historicalDividends\" (si no está ya) y deja \"nextDividend\" en null salvo que encuentres una fecha futura confirmada o anunciada. Nunca devuelvas en \"nextDividend\" una fecha igual o anterior a hoy. " +
            "Responde EXCLUSIVAMENTE con un objeto JSON — sin texto antes ni después, sin bloque de código markdown — con esta forma exacta:\n" +
            "{\n" +
            "  \"hasDividendData\": true | false,\n" +
            "  \"historicalDividends\": [ { \"date\": \"YYYY-MM-DD\", \"amount\": number, \"note\": string }, ... ] (hasta 12, más reciente primero, todas con fecha igual o anterior a hoy),\n" +
            "  \"nextDividend\": { \"date\": \"YYYY-MM-DD\" | null, \"amount\": number | null, \"estimated\": true | false } | null (fecha SIEMPRE posterior a hoy si no es null; usa esto SOLO si hay un pago concreto anunciado o estimable con fecha — si no, déjalo en null y usa \"paymentPattern\"/\"consensusEstimate\" en su lugar),\n" +
            "  \"paymentPattern\": string | null (frecuencia y meses habituales de pago, p. ej. \"Paga dos veces al año, en junio y diciembre\"; null si no hay un patrón claro o la empresa no reparte dividendos),\n" +
            "  \"consensusEstimate\": { \"low\": number | null, \"high\": number | null, \"period\": string, \"source\": string } | null (estimación de consenso de analistas para el próximo ejercicio/periodo — rellena esto SOLO cuando \"nextDividend\" sea null por no haber un pago concreto confirmado ni estimado; cita la fuente real del consenso, p. ej. \"S&P Global vía Cinco Días\"; si no encuentras una estimación de consenso fiable, déjalo en null en vez de inventar cifras),\n" +
            "  \"news\": [string, ...] (2-5 noticias/hechos recientes sobre la política de dividendos o resultados de la empresa),\n" +
            "  \"summary\": string (2-4 frases resumiendo la política de dividendos: frecuencia, rentabilidad aproximada, tendencia)\n" +
            "}\n" +
            "Si la empresa no reparte dividendos o no encuentras datos fiables, usa \"hasDividendData\": false, deja los arrays vacíos, \"nextDividend\"/\"paymentPattern\"/\"consensusEstimate\" en null y explica el motivo en \"summary\". No inventes cifras ni fechas que no puedas fundamentar con la búsqueda." + AiPromptLanguage.NarrativeInstruction(language);

        // The user prompt carries only identification data plus any Tavily context; unlike the
        // asset analysis, no price or technical data is included.
        var userPrompt =
            $"Valor: {asset.Ticker} — {asset.Name}\n" +
            $"País/Mercado: {asset.Country} / {asset.Market}\n" +
            $"Divisa: {asset.Currency}" +
            (hasWebContext ? "\n\nContexto web (Tavily):\n" + webContext : "");

        return (systemInstruction, userPrompt);
    }

    private async Task<string> BuildDividendWebContextAsync(Asset asset, CancellationToken cancellationToken)
    {
        try
        {
            // Finance-topic search with no day limit and at most 5 results; the current UTC year
            // is put in the query text.
            var results = await _tavily.SearchAsync(
                $"{asset.Ticker} {asset.Name} calendario dividendos {DateTime.UtcNow.Year} próximo dividendo confirmado " +
                "fecha ex-dividendo fecha de pago",
                maxResults: 5,
                topic: "finance",
                days: null,
                cancellationToken);

            // Placeholder text rather than an empty string, so the model is told explicitly that
            // the search found nothing.
            if (results.Count == 0)
            {
                return "(Sin resultados de Tavily para este valor.)";
            }

            var contextLines = new System.Text.StringBuilder();
            foreach (var r in results)
            {
                // Content longer than 500 characters is cut to its first 500 plus "…"; an
                // 800-character snippet becomes 501 characters.
                var snippet = r.Content.Length > 500 ? r.Content[..500] + "…" : r.Content;
                var datePrefix = string.IsNullOrWhiteSpace(r.PublishedDate) ? "[fecha desconocida] " : $"[{r.PublishedDate}] ";
                contextLines.AppendLine($"- {datePrefix}{r.Title} ({r.Url}): {snippet}");
            }

            return contextLines.ToString();
        }
        catch (Exception ex)
        {
            // The exception message is embedded in the context text and therefore sent to the
            // model inside the prompt.
            return $"(No se pudo obtener contexto web de Tavily: {ex.Message})";
        }
    }

    /// <summary>
    /// Maps the model's JSON to an AssetDividendAnalysis; only JsonException is caught, so other
    /// exception types raised while parsing reach the caller.
    /// </summary>
    private static AssetDividendAnalysis ParseDividendResponse(string ticker, string companyName, string rawResponse)
    {
        var json = JsonResponseHelper.ExtractJson(rawResponse);
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            var history = new List<AssetDividendHistoryEntry>();
            // A missing or non-array historicalDividends gives an empty history; entries are kept
            // in the order the model sent them.
            if (root.TryGetProperty("historicalDividends", out var historyElement) && historyElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in historyElement.EnumerateArray())
                {
                    history.Add(new AssetDividendHistoryEntry
                    {
                        Date = JsonResponseHelper.GetString(item, "date") ?? "",
                        Amount = JsonResponseHelper.GetDecimal(item, "amount"),
                        Note = JsonResponseHelper.GetString(item, "note") ?? "",
                    });
                }
            }

            AssetNextDividend? nextDividend = null;
            // Only an object value is read; null or any other JSON kind leaves nextDividend null.
            if (root.TryGetProperty("nextDividend", out var nextElement) && nextElement.ValueKind == JsonValueKind.Object)
            {
                nextDividend = new AssetNextDividend
                {
                    Date = JsonResponseHelper.GetString(nextElement, "date"),
                    Amount = JsonResponseHelper.GetDecimal(nextElement, "amount"),
                    Estimated = JsonResponseHelper.GetBool(nextElement, "estimated", defaultValue: false),
                };
            }

            // Red de seguridad: un "nextDividend" con fecha igual o anterior a hoy es en
            // realidad un pago ya realizado, así que se mueve a `History`.
            if (nextDividend is not null &&
                DateTime.TryParse(nextDividend.Date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var nextDate) &&
                nextDate.Date <= DateTime.UtcNow.Date)
            {
                // Duplicates are detected by exact string comparison of dates; the moved entry
                // goes to the front to keep the history newest-first. A null or unparseable next
                // date skips this block and keeps nextDividend as it is.
                if (!history.Any(h => h.Date == nextDividend.Date))
                {
                    history.Insert(0, new AssetDividendHistoryEntry
                    {
                        Date = nextDividend.Date!,
                        Amount = nextDividend.Amount,
                        Note = "Dividendo ya abonado (fecha vencida al generar el análisis)",
                    });
                }
                nextDividend = null;
            }

            AssetDividendConsensusEstimate? consensusEstimate = null;
            // Read only when an object is present; the low and high values are taken as given,
            // without checking their order.
            if (root.TryGetProperty("consensusEstimate", out var consensusElement) && consensusElement.ValueKind == JsonValueKind.Object)
            {
                consensusEstimate = new AssetDividendConsensusEstimate
                {
                    Low = JsonResponseHelper.GetDecimal(consensusElement, "low"),
                    High = JsonResponseHelper.GetDecimal(consensusElement, "high"),
                    Period = JsonResponseHelper.GetString(consensusElement, "period"),
                    Source = JsonResponseHelper.GetString(consensusElement, "source"),
                };
            }

            // hasDividendData defaults to false when missing, which keeps the result out of the
            // cache unless EODHD history later forces HasData to true.
            return new AssetDividendAnalysis
            {
                Ticker = ticker,
                CompanyName = companyName,
                HasData = JsonResponseHelper.GetBool(root, "hasDividendData", defaultValue: false),
                History = history,
                NextDividend = nextDividend,
                PaymentPattern = JsonResponseHelper.GetString(root, "paymentPattern"),
                ConsensusEstimate = consensusEstimate,
                News = JsonResponseHelper.GetStringArray(root, "news"),
                Summary = JsonResponseHelper.GetString(root, "summary") ?? "",
                GeneratedAtUtc = DateTime.UtcNow,
            };
        }
        catch (JsonException)
        {
            // Stores the raw reply in Summary and leaves the history empty; the EODHD backfill can
            // still turn this into a result with data.
            return new AssetDividendAnalysis
            {
                Ticker = ticker,
                CompanyName = companyName,
                HasData = false,
                Summary = "No se pudo interpretar la respuesta de la IA como JSON. Respuesta recibida: " + rawResponse,
                GeneratedAtUtc = DateTime.UtcNow,
            };
        }
    }

    /// <summary>
    /// Both bounds are local dates with Kind Unspecified; 550 calendar days gives about 380 trading
    /// sessions in a five-day week.
    /// </summary>
    private async Task<IReadOnlyList<HistoricalPrice>> GetHistoryAsync(Asset asset, CancellationToken cancellationToken)
    {
        // 550 días naturales: suficientes sesiones para las medias móviles largas
        // (p. ej. 200 sesiones) de los indicadores técnicos.
        var end = DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Unspecified);
        var start = DateTime.SpecifyKind(DateTime.Today.AddDays(-550), DateTimeKind.Unspecified);

        return await _historicalData.GetHistoryAsync(
            asset.Ticker,
            start,
            end,
            cancellationToken);
    }

    /// <summary>
    /// News-topic search limited to the last 14 days and 8 results; each line is formatted with a
    /// date prefix, title, URL and snippet like the dividend search.
    /// </summary>
    private async Task<string> BuildWebContextAsync(Asset asset, CancellationToken cancellationToken)
    {
        try
        {
            var results = await _tavily.SearchAsync(
                $"{asset.Ticker} {asset.Name} última noticia {DateTime.UtcNow.Year} " +
                "resultados hechos relevantes",
                maxResults: 8,
                topic: "news",
                days: 14,
                cancellationToken);

            // Returned as non-blank text, so the prompt builder treats it as web context and
            // switches to the instructions for cited dates.
            if (results.Count == 0)
            {
                return "(Sin resultados de Tavily para este valor.)";
            }

            var contextLines = new System.Text.StringBuilder();

            foreach (var r in results)
            {
                var snippet = r.Content.Length > 500
                    ? r.Content[..500] + "…"
                    : r.Content;
                var datePrefix = string.IsNullOrWhiteSpace(r.PublishedDate) ? "[fecha desconocida] " : $"[{r.PublishedDate}] ";
                contextLines.AppendLine($"- {datePrefix}{r.Title} ({r.Url}): {snippet}");
            }

            return contextLines.ToString();
        }
        catch (Exception ex)
        {
            // Si Tavily falla (clave inválida, cuota agotada, red...), no tiene
            // sentido abortar el análisis completo — el modelo se apoya igual en
            // google_search grounding (ver AiTextClient.GenerateAsync con useSearchGrounding).
            return $"(No se pudo obtener contexto web de Tavily: {ex.Message})";
        }
    }

    /// <summary>
    /// Summarizes the windowed closes as a text line. Example: first 10, last 12, high 15, low 8
    /// gives change +20.00 %, -20.00 % from the high and 50.00 % from the low. Zero divisors give 0
    /// instead of throwing.
    /// </summary>
    private static string BuildTechnicalSummary(Asset asset, List<HistoricalPrice> history)
    {
        // With zero or one price no change can be computed, so only the last known price, or a
        // no-data message, is returned.
        if (history.Count < 2)
        {
            return asset.LastPrice > 0
                ? $"Último precio conocido: {asset.LastPrice:N2} {asset.Currency} (sin histórico de 90 días disponible " +
                  "para calcular variación)."
                : "Sin datos técnicos disponibles.";
        }

        // Sorted so first and last are the earliest and latest closes whatever order the history
        // arrives in.
        var ordered = history.OrderBy(h => h.Date).ToList();
        var first = ordered.First().Close;
        var last = ordered.Last().Close;
        var high = ordered.Max(h => h.Close);
        var low = ordered.Min(h => h.Close);
        var change = first != 0 ? (last - first) / first * 100m : 0m;
        var fromHigh = high != 0 ? (last - high) / high * 100m : 0m;
        var fromLow = low != 0 ? (last - low) / low * 100m : 0m;

        return
            $"Precio actual: {last:N2} {asset.Currency}. " +
            $"Variación en los últimos {ordered.Count} días con cotización " +
            $"({ordered.First().Date:dd/MM/yyyy} a {ordered.Last().Date:dd/MM/yyyy}): {change:+0.00;-0.00} %. " +
            $"Máximo del periodo: {high:N2} ({fromHigh:0.00} % desde ahí). " +
            $"Mínimo del periodo: {low:N2} ({fromLow:0.00} % desde ahí).";
    }

    /// <summary>
    /// Accepts both news shapes: objects with text and an optional date, and bare strings without a
    /// date. Blank texts and any other JSON kind are skipped, and a missing or non-array "news"
    /// gives an empty list.
    /// </summary>
    private static List<AssetNewsItem> ParseNewsItems(JsonElement root)
    {
        var items = new List<AssetNewsItem>();
        if (!root.TryGetProperty("news", out var newsElement) || newsElement.ValueKind != JsonValueKind.Array)
        {
            return items;
        }

        foreach (var element in newsElement.EnumerateArray())
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                var text = JsonResponseHelper.GetString(element, "text") ?? "";
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }
                items.Add(new AssetNewsItem
                {
                    Text = text,
                    Date = JsonResponseHelper.GetString(element, "date"),
                });
                continue;
            }

            if (element.ValueKind == JsonValueKind.String)
            {
                var text = element.GetString() ?? "";
                if (!string.IsNullOrWhiteSpace(text))
                {
                    items.Add(new AssetNewsItem { Text = text });
                }
            }
        }

        return items;
    }

    /// <summary>
    /// Combines the locally computed data with the model's fields. A missing recommendation
    /// defaults to "Mantener" and any other string is kept as given. On invalid JSON the local data
    /// is still returned, with an empty fundamental summary and the raw reply in Rationale.
    /// </summary>
    private static AssetAiAnalysis ParseResponse(string ticker, string technicalSummary, AssetTechnicalIndicators? technicalIndicators, List<TechnicalSeriesPoint> priceSeries, AssetPerformance? performance, AssetParanoiaIndicator? paranoia, AssetAnalystConsensus? analystConsensus, AssetDividendData? dividendData, AssetFinancialHighlights? financialHighlights, AssetDividendAnalysis? cachedDividendAnalysis, string rawResponse)
    {
        // Only JsonException from parsing is handled below; the locally computed arguments are
        // copied into the result in both branches.
        var json = JsonResponseHelper.ExtractJson(rawResponse);
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            return new AssetAiAnalysis
            {
                Ticker = ticker,
                TechnicalSummary = technicalSummary,
                TechnicalIndicators = technicalIndicators,
                PriceSeries = priceSeries,
                Performance = performance,
                Paranoia = paranoia,
                AnalystConsensus = analystConsensus,
                DividendData = dividendData,
                FinancialHighlights = financialHighlights,
                CachedDividendAiAnalysis = cachedDividendAnalysis,
                AiFinancialHighlightsSummary = JsonResponseHelper.GetString(root, "financialHighlightsSummary"),
                AiAnalystConsensusSummary = JsonResponseHelper.GetString(root, "analystConsensusSummary"),
                Recommendation = JsonResponseHelper.GetString(root, "recommendation") ?? "Mantener",
                FundamentalSummary = JsonResponseHelper.GetString(root, "fundamentalSummary") ?? "",
                News = ParseNewsItems(root),
                Rationale = JsonResponseHelper.GetString(root, "rationale") ?? "",
                GeneratedAtUtc = DateTime.UtcNow,
            };
        }
        catch (JsonException)
        {
            // La IA no devolvió JSON válido: recomendación "Mantener" por defecto,
            // secciones vacías y la respuesta recibida en "rationale".
            return new AssetAiAnalysis
            {
                Ticker = ticker,
                TechnicalSummary = technicalSummary,
                TechnicalIndicators = technicalIndicators,
                PriceSeries = priceSeries,
                Performance = performance,
                Paranoia = paranoia,
                AnalystConsensus = analystConsensus,
                DividendData = dividendData,
                FinancialHighlights = financialHighlights,
                CachedDividendAiAnalysis = cachedDividendAnalysis,
                Recommendation = "Mantener",
                FundamentalSummary = "",
                News = new List<AssetNewsItem>(),
                Rationale = "No se pudo interpretar la respuesta de la IA como JSON. Respuesta recibida: " + rawResponse,
                GeneratedAtUtc = DateTime.UtcNow,
            };
        }
    }
}
