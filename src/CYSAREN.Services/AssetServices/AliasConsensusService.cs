using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;
using CYSAREN.Services.Accounts.Supabase;

namespace CYSAREN.Services.AssetServices;

/// <summary>
/// Consenso colaborativo de equiparaciones nombre→ticker («un humano de inteligencia media
/// podría fijarse»). Cada resolución con confianza explícita («toma la primera») registra un
/// voto del usuario en <c>asset_alias_votes</c>; la base decide en <c>asset_aliases</c>:
/// <list type="bullet">
/// <item>todos los votos coinciden en el ticker y su ISIN real coincide → <c>approved</c>;</item>
/// <item>coinciden pero sin ISIN que lo corrobore, y el nombre real encaja → <c>approved</c>;</item>
/// <item>2 o más usuarios distintos coinciden y ninguno contradice → <c>approved</c>;</item>
/// <item>en otro caso queda <c>pending</c> (o <c>conflict</c>) a la espera de más apoyo.</item>
/// </list>
/// El cliente solo escribe votos con su propia sesión. El reevalúo y el cierre (por admin o por
/// consenso) requieren la service-role: si no hay clave de servicio configurada en
/// este ordenador, el apilado de votos funciona igual y el cierre lo hace el administrador.
/// </summary>
public sealed class AliasConsensusService
{
    /// <summary>
    /// A single shared instance, so every caller uses the same HttpClient and headers.
    /// </summary>
    public static AliasConsensusService Instance { get; } = new();

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private AliasConsensusService()
    {
        _http.DefaultRequestHeaders.Add("User-Agent", "CYSAREN Investor Suite/1.0");
    }

    /// <summary>
    /// Read from the environment on every access, so setting the variable takes effect without a
    /// restart. It is null when unset.
    /// </summary>
    private static string ServiceRoleKey => Environment.GetEnvironmentVariable("SUPABASE_SERVICE_ROLE_KEY");

    /// <summary>
    /// Every step that reads all votes, re-evaluates or writes to asset_aliases depends on this
    /// being true.
    /// </summary>
    public static bool CanEvaluate => !string.IsNullOrWhiteSpace(ServiceRoleKey);

    /// <summary>
    /// Envía (fire-and-forget) el voto de un usuario: que el nombre buscado («alias») encaja con
    /// el ticker resuelto. Falla en silencio — si no hay sesión, sin red o el voto ya estaba.
    /// </summary>
    public void SubmitInBackground(
        IEnumerable<string> aliasTexts,
        string ticker,
        string isin,
        Guid userId,
        string accessToken,
        bool isAdmin)
    {
        // Returns without a vote when there is no user, token or ticker. The caller gets no signal
        // either way.
        if (userId == Guid.Empty || string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(ticker)) { return; }
        // Keys shorter than 4 characters are dropped, and so is an alias that normalizes to the
        // ticker itself. Texts that share a key collapse to the first one. For example, two
        // spellings with the same key send one row.
        var rows = aliasTexts
            .Select(t => (Text: t.Trim(), Key: AssetResolutionService.NormalizeAlias(t)))
            .Where(a => a.Key.Length >= 4 && a.Key != AssetResolutionService.NormalizeAlias(ticker))
            .GroupBy(a => a.Key)
            .Select(g => g.First())
            .ToList();
        if (rows.Count == 0) { return; }

        // Fire-and-forget: the task is not awaited and every exception is swallowed inside it, so
        // a failed vote never reaches the caller.
        _ = Task.Run(async () =>
        {
            try
            {
                var payload = rows
                    .Select(a => new
                    {
                        alias_key = a.Key,
                        alias_text = a.Text,
                        ticker = ticker.Trim().ToUpperInvariant(),
                        isin = isin?.Trim().ToUpperInvariant() ?? "",
                        user_id = userId
                    })
                    .ToList();
                using var request = new HttpRequestMessage(HttpMethod.Post,
                    $"{SupabaseAppConfig.Default.Url}/rest/v1/asset_alias_votes?on_conflict=alias_key,user_id");
                request.Content = JsonContent.Create(payload);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                request.Headers.Add("apikey", SupabaseAppConfig.Default.PublishableKey);
                request.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");

                using var response = await _http.SendAsync(request);
                // Con la service-role en este ordenador se reevalúa al instante; el voto del
                // administrador fija directamente la equiparación.
                if (response.IsSuccessStatusCode && CanEvaluate)
                {
                    foreach (var row in rows)
                    {
                        // For an admin the voted ticker is passed as adminTicker, which approves
                        // it even over an earlier approved or rejected decision.
                        await EvaluateAsync(row.Key, isAdmin ? ticker.Trim().ToUpperInvariant() : null);
                    }
                }
            }
            catch
            {
                // Nada: el voto es opcional.
            }
        });
    }

    /// <summary>
    /// Equiparaciones YA APROBADAS entre esos nombres, leídas en la nube (se acumulan entre
    /// ordenadores con el tiempo). Devuelve ticker por nombre normalizado. <c>null</c> si falla.
    /// </summary>
    public async Task<Dictionary<string, string>> GetApprovedTickersAsync(IEnumerable<string> texts)
    {
        // Empty normalized keys are dropped and duplicates removed before querying.
        var keys = texts.Select(AssetResolutionService.NormalizeAlias)
            .Where(k => k.Length > 0).Distinct().ToList();
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (keys.Count == 0) { return result; }

        try
        {
            // Keys are queried 50 at a time to keep the URL short. If any chunk fails, the whole
            // result is null and the earlier chunks' matches are discarded too.
            foreach (var part in keys.Chunk(50))
            {
                // Each key is double-quoted for the PostgREST in.(...) list, so commas or dots
                // inside a key do not split it. The whole list is then URL-escaped.
                var inList = string.Join(",", part.Select(k => "\"" + k + "\""));
                using var request = new HttpRequestMessage(HttpMethod.Get,
                    $"{SupabaseAppConfig.Default.Url}/rest/v1/asset_aliases" +
                    $"?alias_key=in.({Uri.EscapeDataString(inList)})&status=eq.approved&select=alias_key,ticker");
                // Read with the publishable key only, so this works without a user session or the
                // service role.
                request.Headers.Authorization = new AuthenticationHeaderValue(
                    "Bearer", SupabaseAppConfig.Default.PublishableKey);
                request.Headers.Add("apikey", SupabaseAppConfig.Default.PublishableKey);

                using var response = await _http.SendAsync(request);
                if (!response.IsSuccessStatusCode) { return null; }
                using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    var key = Str(el, "alias_key");
                    var ticker = Str(el, "ticker");
                    // If the same key came back twice, the later row overwrites the earlier one.
                    if (key.Length > 0 && ticker.Length > 0) { result[key] = ticker; }
                }
            }
            return result;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Primer ticker YA APROBADO para cualquiera de esos textos (por ejemplo, «Cooper Companies»
    /// para COO). Devuelve <c>null</c> si no hay ninguno o si falla.
    /// </summary>
    public async Task<string> TryGetApprovedTickerAsync(params string[] texts)
    {
        var keys = texts.Select(AssetResolutionService.NormalizeAlias)
            .Where(k => k.Length > 0).Distinct().ToList();
        if (keys.Count == 0) { return null; }

        try
        {
            var inList = string.Join(",", keys.Select(k => "\"" + k + "\""));
            using var request = new HttpRequestMessage(HttpMethod.Get,
                $"{SupabaseAppConfig.Default.Url}/rest/v1/asset_aliases" +
                $"?alias_key=in.({Uri.EscapeDataString(inList)})&status=eq.approved&select=ticker&limit=1");
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer", SupabaseAppConfig.Default.PublishableKey);
            request.Headers.Add("apikey", SupabaseAppConfig.Default.PublishableKey);
            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode) { return null; }
            using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array &&
                   doc.RootElement.GetArrayLength() > 0
                ? doc.RootElement[0].GetProperty("ticker").GetString()
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reevalúa TODAS las equiparaciones con votos (las pendientes; no toca las ya decididas)
    /// y devuelve cuántas han sido aprobadas. Requiere la service-role.
    /// </summary>
    public async Task<int> EvaluatePendingAsync()
    {
        // Without the service role nothing is read or written and the count is 0.
        if (!CanEvaluate) { return 0; }
        var votes = await GetVotesAsync(null);
        // Statuses are read once before the loop. EvaluateAsync reads the current status again for
        // each key before deciding.
        var decided = await GetAliasStatusesAsync();
        var approved = 0;
        // Each alias key is evaluated once, however many votes it has.
        foreach (var aliasKey in votes.Select(v => v.AliasKey).Distinct())
        {
            if (decided.TryGetValue(aliasKey, out var status) &&
                (status is "approved" or "rejected"))
            {
                continue;
            }

            if (await EvaluateAsync(aliasKey, null) == "approved")
            {
                approved++;
            }
        }
        return approved;
    }

    /// <summary>
    /// Recalcula una equiparación: lee sus votos y sus datos en la fuente de mercado y decide.
    /// Conserva una decisión <c>approved</c>/<c>rejected</c> salvo que <paramref name="adminTicker"/>
    /// fije una. Devuelve el estado resultante o <c>null</c>.
    /// </summary>
    public async Task<string> EvaluateAsync(string aliasKey, string adminTicker)
    {
        if (!CanEvaluate) { return null; }

        var current = await GetAliasStatusesAsync(aliasKey);
        // A null adminTicker keeps any final decision as it is. Only an admin ticker can overwrite
        // approved or rejected.
        if (adminTicker == null && current.TryGetValue(aliasKey, out var existing) &&
            existing is "approved" or "rejected")
        {
            return existing;
        }

        var votes = await GetVotesAsync(aliasKey);
        // No votes means nothing is written. The null result is not counted as approved.
        if (votes.Count == 0) { return null; }
        // The stored alias text is the first vote's text, and only that text is compared by name.
        var aliasText = votes[0].AliasText;
        // Tickers were uppercased when votes were read, so case differences do not count as
        // disagreement.
        var tickers = votes.GroupBy(v => v.Ticker).ToList();

        string status;
        string reason;
        string ticker;
        if (adminTicker != null)
        {
            ticker = adminTicker;
            reason = "admin";
            status = "approved";
        }
        else if (tickers.Count > 1)
        {
            status = "conflict";
            reason = "tickers distintos";
            ticker = "";
        }
        else
        {
            ticker = tickers[0].Key;
            // Only a 12-character ISIN counts as document evidence. The first such ISIN among the
            // votes is used.
            var docIsin = votes.Select(v => v.Isin).FirstOrDefault(i => i.Length == 12) ?? "";

            // Datos reales del ticker (nombre e ISIN) desde el catálogo y, si faltan, la cotización
            var (realName, realIsin) = await GetTargetInfoAsync(ticker);

            // When both ISINs are known they settle the outcome. A mismatch stays pending even if
            // the name matches or two users agree.
            if (docIsin.Length == 12 && realIsin.Length == 12)
            {
                if (docIsin != realIsin)
                {
                    status = "pending";
                    reason = "isin distinto";
                }
                else
                {
                    status = "approved";
                    reason = "isin";
                }
            }
            else if (NameMatchScore(aliasText, realName) >= NameMatchThreshold)
            {
                status = "approved";
                reason = "nombre";
            }
            else if (votes.Select(v => v.UserId).Distinct().Count() >= 2)
            {
                status = "approved";
                reason = "2 usuarios";
            }
            else
            {
                status = "pending";
                reason = "sin contraste";
            }
        }

        // The upsert on alias_key replaces the previous row, including its vote count and reason.
        await UpsertAliasAsync(aliasKey, aliasText, ticker, status, reason, votes.Count);
        return status;
    }

    /// <summary>Decisión manual del administrador.</summary>
    public Task SetDecisionAsync(string aliasKey, string aliasText, string ticker, bool approve) =>
        UpsertAliasAsync(aliasKey, aliasText, ticker ?? "", approve ? "approved" : "rejected", "admin", 0);

    /// <summary>
    /// Cola de revisión: las equiparaciones pendientes o en conflicto con sus candidatos y
    /// votos, para que el administrador decida.
    /// </summary>
    public async Task<List<AliasReview>> GetReviewQueueAsync()
    {
        var result = new List<AliasReview>();
        if (!CanEvaluate) { return result; }
        var votes = await GetVotesAsync(null);
        // Only pending and conflict rows are queued. Approved and rejected rows never appear, even
        // if new votes arrive.
        foreach (var row in (await GetAliasRowsAsync()).Where(r => r.Status is "pending" or "conflict"))
        {
            // One candidate per voted ticker, most votes first. Its ISIN is the first non-empty
            // one any voter sent.
            var candidates = votes.Where(v => v.AliasKey == row.Key)
                .GroupBy(v => v.Ticker)
                .Select(g => new Candidate(g.Key, g.Count(),
                    g.Select(v => v.Isin).FirstOrDefault(i => i.Length > 0) ?? ""))
                .OrderByDescending(c => c.Votes)
                .ToList();
            result.Add(new AliasReview(row.Key, row.Text, row.Status, row.Reason, candidates));
        }
        return result;
    }

    // ---------------- Comparación de nombres ----------------

    public const double NameMatchThreshold = 0.5;

    public sealed record Candidate(string Ticker, int Votes, string Isin);
    public sealed record AliasReview(
        string AliasKey, string AliasText, string Status, string Reason,
        IReadOnlyList<Candidate> Candidates);

    /// <summary>
    /// Contraste entre el nombre del documento y el nombre real del emisor: 1 si las palabras
    /// normalizadas coinciden al unirlas; si no, la proporción de palabras compartidas. Así
    /// «Panera Bread» frente a «Panera Bread Company» encajan, las empresas sin relación no.
    /// </summary>
    public static double NameMatchScore(string documentName, string realName)
    {
        // A blank name on either side scores 0, so a ticker with no known name can never pass by
        // name.
        if (string.IsNullOrWhiteSpace(documentName) || string.IsNullOrWhiteSpace(realName)) { return 0; }
        var a = AssetSearchService.NormalizeCompanyWords(documentName);
        var b = AssetSearchService.NormalizeCompanyWords(realName);
        if (a.Length == 0 || b.Length == 0) { return 0; }
        var joined = string.Concat(a);
        // The joined form catches spacing differences. For example, words "panera","bread" against
        // "panerabread" score 1. The 5-character minimum keeps very short joined names from
        // matching this way.
        if (joined.Length >= 5 && joined.Equals(string.Concat(b), StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        var aa = a.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var bb = b.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The overlap is computed case-insensitively on distinct words. For example, {panera,
        // bread} against {panera, bread, company} gives 2 / 3 ≈ 0.67.
        var inter = aa.Intersect(bb, StringComparer.OrdinalIgnoreCase).Count();
        var union = aa.Union(bb, StringComparer.OrdinalIgnoreCase).Count();
        return union > 0 ? (double)inter / union : 0;
    }

    private static async Task<(string Name, string Isin)> GetTargetInfoAsync(string ticker)
    {
        // Perfil en caché del catálogo; si falta nombre o ISIN, la cotización
        var name = "";
        var isin = "";
        try
        {
            var profile = await AssetCatalogService.Instance.TryGetCachedProfileAsync(ticker);
            // A suffixed ticker falls back to its base, for example "ABC.MC" to "ABC". This
            // happens only when the full ticker has no cached profile.
            if (profile is null && ticker.Contains('.'))
            {
                profile = await AssetCatalogService.Instance.TryGetCachedProfileAsync(ticker.Split('.')[0]);
            }
            name = profile?.Name ?? "";
            isin = profile?.Isin ?? "";
            if (name.Length == 0 || isin.Length == 0)
            {
                // The quote is fetched only when the catalog lacks the name or the ISIN, and it
                // fills just the missing one.
                var quote = await CYSAREN.Services.MarketData.MarketDataService.Instance.GetQuoteAsync(ticker, false);
                if (quote is { Success: true })
                {
                    if (name.Length == 0) { name = quote.CompanyName ?? ""; }
                    if (isin.Length == 0) { isin = quote.Isin ?? ""; }
                }
            }
        }
        catch
        {
            // Sin datos reales, la decisión cae a «2 usuarios» o queda pendiente.
        }

        // The ISIN is trimmed and uppercased to match the uppercased vote ISINs it is compared
        // with.
        return (name, isin.Trim().ToUpperInvariant());
    }

    // ---------------- REST (Supabase) ----------------

    private HttpRequestMessage ServiceRequest(HttpMethod method, string pathAndQuery)
    {
        // The service-role key goes in both Authorization and apikey. A null key still builds the
        // request, so callers check CanEvaluate first.
        var key = ServiceRoleKey;
        var request = new HttpRequestMessage(method,
            SupabaseAppConfig.Default.Url + "/rest/v1/" + pathAndQuery);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        request.Headers.Add("apikey", key);
        return request;
    }

    /// <summary>
    /// A null aliasKey reads every vote in the table, up to 10,000 rows.
    /// </summary>
    private async Task<List<Vote>> GetVotesAsync(string aliasKey)
    {
        var result = new List<Vote>();
        try
        {
            var filter = aliasKey == null ? "" : "alias_key=eq." + Uri.EscapeDataString(aliasKey) + "&";
            using var request = ServiceRequest(HttpMethod.Get,
                "asset_alias_votes?" + filter + "select=alias_key,alias_text,ticker,isin,user_id&limit=10000");
            using var response = await _http.SendAsync(request);
            // A failed request gives an empty list, which callers cannot tell apart from "no
            // votes".
            if (!response.IsSuccessStatusCode) { return result; }
            using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                result.Add(new Vote(
                    Str(el, "alias_key"), Str(el, "alias_text"),
                    Str(el, "ticker").ToUpperInvariant(), Str(el, "isin").ToUpperInvariant(),
                    Str(el, "user_id")));
            }
        }
        catch
        {
            // Sin votos no hay nada que evaluar.
        }
        return result;
    }

    /// <summary>
    /// A null aliasKey reads every alias row, up to 10,000. Failures give an empty list.
    /// </summary>
    private async Task<List<AliasRow>> GetAliasRowsAsync(string aliasKey = null)
    {
        var result = new List<AliasRow>();
        try
        {
            var filter = aliasKey == null ? "" : "alias_key=eq." + Uri.EscapeDataString(aliasKey) + "&";
            using var request = ServiceRequest(HttpMethod.Get,
                "asset_aliases?" + filter + "select=alias_key,alias_text,status,reason&limit=10000");
            using var response = await _http.SendAsync(request);
            if (!response.IsSuccessStatusCode) { return result; }
            using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                result.Add(new AliasRow(Str(el, "alias_key"), Str(el, "alias_text"),
                    Str(el, "status"), Str(el, "reason")));
            }
        }
        catch
        {
            // Sin equiparaciones previas, todo es nuevo.
        }
        return result;
    }

    private async Task<Dictionary<string, string>> GetAliasStatusesAsync(string aliasKey = null)
    {
        // ToDictionary expects each alias_key at most once, as the on_conflict upsert keeps it. A
        // repeated key would throw.
        return (await GetAliasRowsAsync(aliasKey)).ToDictionary(r => r.Key, r => r.Status);
    }

    private async Task UpsertAliasAsync(string aliasKey, string aliasText, string ticker,
        string status, string reason, int votes)
    {
        // Without the service role, writes are skipped silently rather than attempted.
        if (!CanEvaluate) { return; }
        using var request = ServiceRequest(HttpMethod.Post, "asset_aliases?on_conflict=alias_key");
        request.Content = JsonContent.Create(new[]
        {
            new
            {
                alias_key = aliasKey,
                alias_text = aliasText,
                ticker,
                status,
                reason,
                votes,
                updated_at = DateTime.UtcNow
            }
        });
        request.Headers.Add("Prefer", "resolution=merge-duplicates,return=minimal");
        using var response = await _http.SendAsync(request);
        // A rejected write throws. Inside SubmitInBackground that is swallowed, but
        // EvaluatePendingAsync and SetDecisionAsync pass it on to the caller.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// A missing, null or non-string property reads as "", never null.
    /// </summary>
    private static string Str(System.Text.Json.JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
            ? v.GetString() ?? "" : "";

    private sealed record Vote(
        string AliasKey, string AliasText, string Ticker, string Isin, string UserId);
    private sealed record AliasRow(string Key, string Text, string Status, string Reason);
}
