using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using CYSAREN.Domain.Entities;
using CYSAREN.Domain.Enums;
using CYSAREN.Services.Accounts.Supabase;

namespace CYSAREN.Services.MarketData;

/// <summary>
/// Cola de fondos descubiertos desde las búsquedas de CYSAREN (tabla fund_catalog).
///
/// Cada fondo o ETF que un usuario selecciona queda registrado. La revisión
/// comprueba contra Yahoo cuáles tienen histórico utilizable; si lo tienen,
/// pasan a «aprobado» y se ofrecen en la búsqueda y en los rankings.
///
/// Sin la clave de servicio el catálogo es de solo lectura.
/// </summary>
public sealed class FundCatalogService
{
    /// <summary>
    /// The approved list is reused for ten minutes before being read again.
    /// </summary>
    private static readonly TimeSpan ApprovedCacheTtl = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Un histórico de precios local más reciente que esto vale como
    /// rentabilidad ya resuelta para la cola de revisión.
    /// </summary>
    private static readonly TimeSpan StoredReturnsMaxAge = TimeSpan.FromDays(3);

    /// <summary>
    /// Lo pendiente que pasado este plazo sigue sin histórico utilizable
    /// se rechaza.
    /// </summary>
    private static readonly TimeSpan RejectAfter = TimeSpan.FromDays(7);

    public static FundCatalogService Instance { get; } = new();

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly SemaphoreSlim _cacheLock = new(1, 1);
    private List<FundCatalogEntry>? _approved;
    private DateTime _approvedAt;
    private bool _approvedUnavailable;

    private FundCatalogService() { }

    private static string? ServiceRoleKey
        => Environment.GetEnvironmentVariable("SUPABASE_SERVICE_ROLE_KEY");

    public static bool CanReview => !string.IsNullOrWhiteSpace(ServiceRoleKey);

    private static string Table => SupabaseAppConfig.Default.Url + "/rest/v1/fund_catalog";

    /// <summary>
    /// Resuelve el ticker de Yahoo de un ISIN: el primer resultado de fondo
    /// o ETF cuyo ticker no sea el propio ISIN. Devuelve null si no hay
    /// ninguno o la búsqueda falla.
    /// </summary>
    internal static async Task<string?> ResolveYahooSymbolAsync(string isin)
    {
        // Any exception from the search yields null, the same as finding nothing.
        try
        {
            var results = await new YahooFinanceProvider().SearchAsync(isin);
            return results
                .Where(r =>
                {
                    var ft = AssetServices.AssetSearchService.MapAssetType(r.Type, r.Ticker, r.Name);
                    return ft is AssetType.Fund or AssetType.ETF;
                })
                .Select(r => r.Ticker)
                .FirstOrDefault(t => !string.IsNullOrWhiteSpace(t)
                                     && !t.Equals(isin, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Revisa cada candidato pendiente o aprobado.
    /// <list type="bullet">
    /// <item>Pendiente con rentabilidad a 1 año → aprobado.</item>
    /// <item>Pendiente sin ella durante más de siete días → rechazado.</item>
    /// <item>Lo demás queda pendiente hasta tener los datos o pasar el plazo.</item>
    /// </list>
    /// </summary>
    public async Task<(int Approved, int Rejected, int Pending)> RefreshAsync(
        CancellationToken cancellationToken = default)
    {
        var key = ServiceRoleKey;
        if (string.IsNullOrWhiteSpace(key))
            return (0, 0, 0);

        // A failed query and an empty catalog both report zero.
        var candidates = await QueryAsync("status=in.(pending,approved)", key);
        if (candidates is null || candidates.Count == 0)
            return (0, 0, 0);

        // The resolved symbol is set on the entry before ranking so this same pass can use it. The
        // patch result is ignored, so a failed write means the ISIN is resolved again on the next
        // run.
        foreach (var entry in candidates.Where(e =>
                     string.IsNullOrWhiteSpace(e.DataTicker)
                     && CYSAREN.Services.AiServices.DividendConsultService.LooksLikeIsin(e.Ticker)))
        {
            var symbol = await ResolveYahooSymbolAsync(entry.Ticker);
            if (symbol is null)
                continue;

            entry.DataTicker = symbol;
            await PatchAsync(entry.Ticker, new { data_ticker = symbol }, key);
        }

        var ranking = new FundRankingService();
        var rows = await ranking.BuildRankingAsync(candidates.Select(e => e.ToAsset()).ToList(), cancellationToken);
        // Duplicate tickers are collapsed case-insensitively, and the first row wins.
        var byTicker = rows
            .GroupBy(r => r.Ticker, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        int approved = 0, rejected = 0, pending = 0;
        foreach (var entry in candidates)
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            // Ranking rows are looked up by HistoryTicker, while patches go by Ticker.
            byTicker.TryGetValue(entry.HistoryTicker, out var row);
            bool hasHistory = row?.Return1Y is not null;

            if (entry.Status == "pending")
            {
                // Con datos resueltos basta 1 año de histórico utilizable.
                // Lo que el servidor no acepta sigue pendiente.
                if (hasHistory)
                {
                    // A write the server refuses is counted as pending, so totals reflect what was
                    // saved.
                    if (await PatchAsync(entry.Ticker, Update(row!, "approved"), key))
                        approved++;
                    else
                        pending++;
                }
                else if (entry.FirstSeen is { } first && DateTime.UtcNow - first > RejectAfter)
                {
                    if (await PatchAsync(entry.Ticker,
                            new { status = "rejected", category = "Sin 1 año de histórico" }, key))
                        rejected++;
                    else
                        pending++;
                }
                else
                {
                    pending++;
                }
            }
            else if (row is not null)
            {
                await PatchAsync(entry.Ticker, Update(row, "approved"), key);
            }
        }

        // Cleared even after a cancelled run, so the next GetApprovedAsync re-reads.
        _approved = null; // fuerza re-lectura
        return (approved, rejected, pending);
    }

    /// <summary>
    /// Descubrimiento: si la búsqueda devuelve un fondo o un ETF que no
    /// está en el universo curado, queda registrado en la cola de revisión.
    /// No afecta a la búsqueda ni espera por ella.
    /// </summary>
    public void ReportDiscoveryInBackground(AssetSearchResult result, string? accessToken)
    {
        // Discovery needs the user's token, because the RPC is called on the user's behalf.
        if (result is null || string.IsNullOrWhiteSpace(result.Ticker) || string.IsNullOrWhiteSpace(accessToken))
            return;

        if (FundUniverse.Popular.Any(c =>
                c.Ticker.Equals(result.Ticker.Trim(), StringComparison.OrdinalIgnoreCase)))
            return;

        var type = AssetServices.AssetSearchService.MapAssetType(result.Type, result.Ticker, result.Name);
        if (type is not (AssetType.Fund or AssetType.ETF))
            return;

        // This runs detached from the caller. Failures are only logged, and the status code is
        // logged whether or not it is a success.
        _ = Task.Run(async () =>
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, SupabaseAppConfig.Default.Url + "/rest/v1/rpc/report_fund_discovery");
                request.Content = JsonContent.Create(new
                {
                    p_ticker = result.Ticker.Trim(),
                    p_name = result.Name ?? "",
                    p_currency = result.Currency ?? "",
                    p_isin = result.Isin ?? "",
                    p_type = type == AssetType.ETF ? "etf" : "fund",
                });
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                request.Headers.Add("apikey", SupabaseAppConfig.Default.PublishableKey);
                using var response = await _http.SendAsync(request);
                Console.WriteLine($"[FONDOS] Descubierto {result.Ticker}: HTTP {(int)response.StatusCode}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[FONDOS] No se pudo registrar {result.Ticker}: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Candidatos del ranking de fondos: el universo curado más los
    /// aprobados del catálogo. Los aprobados con rentabilidades grabadas
    /// recientemente se usan tal cual; los demás se resuelven aquí.
    /// </summary>
    public async Task<FundMarketRankingResult> BuildMarketRankingAsync(
        FundRankingService rankingService,
        CancellationToken cancellationToken = default)
    {
        var curated = FundUniverse.ToAssets()
            .GroupBy(a => a.Ticker, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
        var curatedTickers = curated.Select(a => a.Ticker).ToHashSet(StringComparer.OrdinalIgnoreCase);

        IReadOnlyList<FundCatalogEntry> discovered;
        bool catalogAvailable;
        try
        {
            discovered = await GetApprovedAsync();
            // A stale cached list still counts as available.
            catalogAvailable = !_approvedUnavailable;
        }
        catch
        {
            discovered = Array.Empty<FundCatalogEntry>();
            catalogAvailable = false; // vacío por fallo de lectura, no por ausencia
        }
        // Entries already in the curated universe, by either Ticker or HistoryTicker, are dropped.
        // The rest are deduplicated by HistoryTicker so one series is not ranked twice.
        discovered = discovered
            .Where(e => !string.IsNullOrWhiteSpace(e.Ticker))
            .Where(e => !curatedTickers.Contains(e.Ticker) && !curatedTickers.Contains(e.HistoryTicker))
            .GroupBy(e => e.HistoryTicker, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        // Lo resuelto recientemente se usa tal cual; solo se pide
        // a Yahoo lo que aún no tiene rentabilidad o está caducado.
        var stored = discovered
            .Where(e => e.RefreshedAt is { } t && DateTime.UtcNow - t < StoredReturnsMaxAge)
            .ToList();

        var analyzableDiscovered = curated
            .Concat(discovered.Except(stored).Select(e => e.ToAsset()))
            .ToList();
        var rows = await rankingService.BuildRankingAsync(analyzableDiscovered, cancellationToken);
        // Rows whose ticker is curated count as curated. Every other row comes from the catalog
        // entries sent for resolution.
        var curatedWithHistory = rows.Count(r => curatedTickers.Contains(r.Ticker));
        var newlyResolved = rows.Count - curatedWithHistory;

        // Stored entries with all four returns null are left out and are not counted as having
        // history.
        var storedRows = stored
            .Where(e => e.ReturnYtd is not null || e.Return6M is not null || e.Return1Y is not null || e.ReturnFull is not null)
            .Select(e => e.ToRankingRow())
            .ToList();
        rows.AddRange(storedRows);

        return new FundMarketRankingResult
        {
            Rows = rows,
            CuratedTotal = curated.Count,
            CuratedWithHistory = curatedWithHistory,
            CatalogTotal = discovered.Count,
            CatalogWithHistory = newlyResolved + storedRows.Count,
            CatalogAvailable = catalogAvailable
        };
    }

    /// <summary>Valores a grabar para un candidato con rentabilidades resueltas.</summary>
    private static object Update(FundRankingRow row, string status) => new
    {
        status,
        return_ytd = row.ReturnYtd,
        return_6m = row.Return6M,
        return_1y = row.Return1Y,
        return_full = row.ReturnFull,
        refreshed_at = DateTime.UtcNow,
    };

    /// <summary>Pendientes y rechazados, de más a menos pedidos, para la cola de revisión del administrador.</summary>
    public async Task<List<FundCatalogEntry>> GetReviewQueueAsync()
    {
        var key = ServiceRoleKey;
        if (string.IsNullOrWhiteSpace(key))
            return [];

        var rows = await QueryAsync("status=in.(pending,rejected)&order=times_selected.desc", key);
        return rows ?? [];
    }

    /// <summary>
    /// Registra una decisión manual del administrador: indica la categoría
    /// del fondo, su gestora y aprueba o rechaza. Solo con la clave de servicio.
    /// Devuelve false si no se pudo grabar.
    /// </summary>
    public async Task<bool> SetDecisionAsync(string ticker, bool approve, string managingEntity, string category)
    {
        var key = ServiceRoleKey;
        if (string.IsNullOrWhiteSpace(key))
            return false;

        var saved = await PatchAsync(ticker, new
        {
            status = approve ? "approved" : "rejected",
            managing_entity = managingEntity?.Trim() ?? "",
            category = category?.Trim() ?? "",
            category_source = approve ? "Aprobado por el administrador" : "Rechazado por el administrador"
        }, key);
        // Cleared whether or not the save succeeded.
        _approved = null;
        return saved;
    }

    /// <summary>
    /// A null result means the request failed, while an empty list means it succeeded with no rows.
    /// Callers treat the two differently.
    /// </summary>
    private async Task<List<FundCatalogEntry>?> QueryAsync(string filter, string bearer)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, Table + "?select=*&" + filter);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            request.Headers.Add("apikey", bearer);
            using var response = await _http.SendAsync(request);
            return response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<List<FundCatalogEntry>>()
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Exceptions are not caught here, so a network failure during RefreshAsync ends that run. The
    /// filter matches every row with this ticker.
    /// </summary>
    private async Task<bool> PatchAsync(string ticker, object values, string key)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Patch, Table + "?ticker=eq." + Uri.EscapeDataString(ticker))
        {
            Content = JsonContent.Create(values)
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        request.Headers.Add("apikey", key);
        request.Headers.Add("Prefer", "return=minimal");
        using var response = await _http.SendAsync(request);
        return response.IsSuccessStatusCode;
    }
    public async Task<IReadOnlyList<FundCatalogEntry>> GetApprovedAsync()
    {
        // Double-checked cache: the unlocked read serves a fresh list, and the locked re-check
        // stops several waiting callers from each querying after the first one has refilled it.
        if (_approved is { } cached && DateTime.UtcNow - _approvedAt < ApprovedCacheTtl)
            return cached;

        await _cacheLock.WaitAsync();
        try
        {
            if (_approved is { } current && DateTime.UtcNow - _approvedAt < ApprovedCacheTtl)
                return current;

            // The approved list is read with the publishable key, so it works without the service
            // key.
            var fetched = await QueryAsync("status=eq.approved&order=ticker", SupabaseAppConfig.Default.PublishableKey);
            // A failed read keeps the previous list and restamps the time, so it is retried only
            // after the TTL. The catalog counts as unavailable only when no list has ever loaded.
            _approvedUnavailable = fetched is null && _approved is null;
            var approved = fetched ?? _approved ?? [];
            _approved = approved;
            _approvedAt = DateTime.UtcNow;
            return approved;
        }
        finally
        {
            _cacheLock.Release();
        }
    }

    /// <summary>
    /// Completa la búsqueda en línea: los aprobados también se encuentran
    /// por el nombre del producto, no solo por su ticker.
    /// </summary>
    public async Task<List<AssetSearchResult>> SearchApprovedAsync(string text, Func<string, string> fold)
    {
        // Queries shorter than two characters after folding return nothing. Both the query and the
        // catalog values go through the same fold before comparing.
        var query = fold(text?.Trim() ?? "");
        if (query.Length < 2)
            return [];

        IReadOnlyList<FundCatalogEntry> approved;
        try
        {
            approved = await GetApprovedAsync();
        }
        catch
        {
            return [];
        }

        return approved
            .Where(e => fold(e.Ticker) == query
                        || fold(e.Ticker).StartsWith(query)
                        || fold(e.Name).Contains(query)
                        || (!string.IsNullOrEmpty(e.Isin) && fold(e.Isin) == query))
            .Select(e => new AssetSearchResult
            {
                Ticker = e.Ticker,
                Name = e.Name,
                Market = "",
                Country = "",
                Type = "mutualfund"
            })
            .ToList();
    }
}
