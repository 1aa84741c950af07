/*
 * Loads and saves a user's portfolio list as a local JSON file under Documents and, when an access
 * token is given, as one Supabase row per user. Load and Save share a PortfolioSyncState. Load
 * records whether the server answered and which updated_at it returned. Save uses that state to
 * insert, to patch only the row carrying that same updated_at, or to report a conflict. The local
 * file is written before any network call, so a cloud failure still leaves the data on this
 * machine.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using CYSAREN.Domain.Entities;
using CYSAREN.Services.Accounts;
using CYSAREN.Services.Accounts.Supabase;

namespace CYSAREN.Services.PortfolioServices;

/// <summary>
/// Persistencia de las carteras de un usuario, como AssetPersistence y BrokerPersistence: un fichero JSON local
/// por usuario y, con sesión, una copia en la tabla <c>portfolios_data</c> de Supabase ({user_id, data, updated_at}).
/// <c>updated_at</c> hace de versión (<see cref="PortfolioSyncState.Version"/>): si la copia del servidor es más
/// nueva que la que se cargó, se informa de conflicto en vez de sobrescribirla.
/// </summary>
public sealed class PortfolioRepository
{
    private const string FileName = "portfolios";
    private const string Table = "portfolios_data";

    private static readonly PortfolioRepository _instance = new();

    public static PortfolioRepository Instance => _instance;

    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// The apikey header goes on every request, while the user's token is set per request because
    /// it can change after a refresh.
    /// </summary>
    private readonly HttpClient _http;

    private PortfolioRepository()
    {
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _http.DefaultRequestHeaders.Add("apikey", SupabaseAppConfig.Default.PublishableKey);
    }

    private sealed class PersistedPortfolios
    {
        public List<Portfolio> Portfolios { get; set; } = [];
    }

    private sealed class SupabasePortfoliosRow
    {
        [JsonPropertyName("data")]
        public JsonElement Data { get; set; }

        [JsonPropertyName("updated_at")]
        public string? UpdatedAt { get; set; }
    }

    public List<Portfolio> Load(Guid userId, string? accessToken, PortfolioSyncState syncState)
    {
        // These are reset first so that every return path describes only this call; after a
        // fallback to the local file, Save must check the cloud before writing.
        syncState.LoadedFromServer = false;
        syncState.Version = null;

        if (string.IsNullOrEmpty(accessToken))
        {
            return LoadFromCache(userId);
        }

        try
        {
            // This read uses the client directly, without the refresh in Send, so an expired token
            // here simply falls back to the local file.
            using var response = _http.Send(Request(HttpMethod.Get, $"?user_id=eq.{userId}&select=data,updated_at", accessToken));

            if (!response.IsSuccessStatusCode)
            {
                return LoadFromCache(userId);
            }

            var row = ReadRows(response).FirstOrDefault();
            // This is set even when no row comes back: the server answered, so an empty cloud is
            // known and Save can insert without its extra check.
            syncState.LoadedFromServer = true;

            if (row is null)
            {
                return LoadFromCache(userId);
            }

            var portfolios = ShareAssets(JsonSerializer.Deserialize<PersistedPortfolios>(row.Data.GetRawText(), _jsonOptions)?.Portfolios ?? []);
            syncState.Version = row.UpdatedAt;
            WriteCache(userId, portfolios);

            return portfolios;
        }
        catch
        {
            syncState.LoadedFromServer = false;
            return LoadFromCache(userId);
        }
    }

    public PortfolioSaveResult Save(
        IEnumerable<Portfolio> portfolios,
        Guid userId,
        string? accessToken,
        PortfolioSyncState syncState,
        SupabaseSession? session = null)
    {
        var list = portfolios.ToList();

        try
        {
            // The local file is written before any network step. If this write fails, nothing else
            // is tried and the status is Failed.
            WriteCache(userId, list);
        }
        catch (Exception ex)
        {
            return Result(PortfolioSaveStatus.Failed, "No se pudieron guardar las carteras: " + ex.Message);
        }

        if (string.IsNullOrEmpty(accessToken))
        {
            return Result(PortfolioSaveStatus.Saved);
        }

        try
        {
            var token = accessToken;

            if (!syncState.LoadedFromServer)
            {
                // No se sabe qué hay en la nube: si ya hay una copia, no se pisa sin haberla cargado.
                using var check = Send(t => Request(HttpMethod.Get, $"?user_id=eq.{userId}&select=updated_at", t), ref token, session);

                // Send has already tried one refresh, so a 401 here means the session could not be
                // renewed.
                if (check.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return SessionExpired();
                }

                if (!check.IsSuccessStatusCode)
                {
                    return SavedLocallyOnly();
                }

                // Any row means a cloud copy exists that this state never loaded, so that copy is
                // kept rather than overwritten.
                if (ReadRows(check).Length > 0)
                {
                    return Conflict();
                }

                // An empty cloud counts as loaded with no version, which selects the insert below.
                syncState.LoadedFromServer = true;
                syncState.Version = null;
            }

            var data = JsonSerializer.SerializeToElement(new PersistedPortfolios { Portfolios = list }, _jsonOptions);
            var now = DateTime.UtcNow.ToString("O");
            var version = syncState.Version;

            // With no version, a new row is inserted. With a version, only the row whose
            // updated_at still equals it is patched, so a copy saved elsewhere in between matches
            // nothing. EscapeDataString keeps characters such as ':' or '+' of the timestamp
            // literal in the query. token is passed by ref, so a token refreshed during the check
            // above is reused here.
            using var response = version is null
                ? Send(t => Request(HttpMethod.Post, "", t, new { user_id = userId, data, updated_at = now }), ref token, session)
                : Send(t => Request(HttpMethod.Patch, $"?user_id=eq.{userId}&updated_at=eq.{Uri.EscapeDataString(version)}", t,
                    new { data, updated_at = now }), ref token, session);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return SessionExpired();
            }

            // 409: otro equipo creó la copia entre medias.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                return Conflict();
            }

            if (!response.IsSuccessStatusCode)
            {
                return SavedLocallyOnly();
            }

            // Rows come back because Request adds Prefer return=representation to every request
            // that has a body.
            var rows = ReadRows(response);

            // Ninguna fila con la versión cargada: la copia del servidor es más nueva.
            if (rows.Length == 0)
            {
                return Conflict();
            }

            // The server's own updated_at is kept when present, because the next PATCH must match
            // the stored text exactly; now is used only if that value is missing.
            syncState.Version = rows[0].UpdatedAt ?? now;
            syncState.LoadedFromServer = true;

            return Result(PortfolioSaveStatus.Saved);
        }
        catch
        {
            return SavedLocallyOnly();
        }
    }

    private static PortfolioSaveResult Result(PortfolioSaveStatus status, string message = "") =>
        new() { Status = status, Message = message };

    private static PortfolioSaveResult Conflict() => Result(PortfolioSaveStatus.Conflict,
        "Hay una versión más reciente de las carteras en la nube: no se ha sobrescrito. Se han guardado en este equipo.");

    private static PortfolioSaveResult SessionExpired() => Result(PortfolioSaveStatus.SessionExpired,
        "La sesión ha caducado: las carteras se han guardado solo en este equipo. Vuelve a iniciar sesión.");

    private static PortfolioSaveResult SavedLocallyOnly() => Result(PortfolioSaveStatus.SavedLocallyOnly,
        "Sin conexión con la nube: las carteras se han guardado solo en este equipo.");

    private static HttpRequestMessage Request(HttpMethod method, string query, string accessToken, object? body = null)
    {
        // query is appended as-is, so it must start with '?' or be empty, as it is for the insert.
        var request = new HttpRequestMessage(method, $"{SupabaseAppConfig.Default.Url}/rest/v1/{Table}{query}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        if (body is not null)
        {
            request.Content = JsonContent.Create(body);
            request.Headers.Add("Prefer", "return=representation");
        }

        return request;
    }

    private static SupabasePortfoliosRow[] ReadRows(HttpResponseMessage response)
    {
        using var stream = response.Content.ReadAsStream();
        // A null deserialization result becomes an empty array, which callers read as no row.
        return JsonSerializer.Deserialize<SupabasePortfoliosRow[]>(stream) ?? [];
    }

    // Si el servidor rechaza el token (401), se refresca la sesión una vez y se reintenta.
    private HttpResponseMessage Send(Func<string, HttpRequestMessage> build, ref string token, SupabaseSession? session)
    {
        var response = _http.Send(build(token));

        // Only a 401 triggers a refresh, and only once. If the refresh is not possible or fails,
        // the first 401 response is returned to the caller.
        if (response.StatusCode != HttpStatusCode.Unauthorized || !TryRefresh(session))
        {
            return response;
        }

        response.Dispose();
        // After a successful refresh the session holds the new token. Writing it back through ref
        // lets later requests in the same Save use it.
        token = session!.AccessToken;

        return _http.Send(build(token));
    }

    // La sesión es la de la cuenta en la nube: la refresca SupabaseAccountService (en Task.Run, pues Save es síncrono).
    private static bool TryRefresh(SupabaseSession? session) =>
        session == AppAccountServices.Cloud.Session
        && Task.Run(() => AppAccountServices.Cloud.RefreshSessionAsync()).GetAwaiter().GetResult();

    private static List<Portfolio> LoadFromCache(Guid userId)
    {
        // A missing file or any read or parse error yields an empty list rather than an exception.
        try
        {
            var file = GetDataFile(userId);

            if (!File.Exists(file))
            {
                return [];
            }

            return ShareAssets(JsonSerializer.Deserialize<PersistedPortfolios>(File.ReadAllText(file), _jsonOptions)?.Portfolios ?? []);
        }
        catch
        {
            return [];
        }
    }

    // El JSON guarda una copia del activo en cada referencia: al leerlo, un mismo activo (por Id) vuelve a ser
    // un solo objeto en transacciones, acciones corporativas y posiciones.
    private static List<Portfolio> ShareAssets(List<Portfolio> portfolios)
    {
        var assets = new Dictionary<Guid, Asset>();
        // TryAdd keeps the first object seen for an Id, and later copies with that Id are replaced
        // by it. For example, two transactions and one position each holding a copy of asset X end
        // up sharing the first transaction's copy. Null assets pass through unchanged.
        Asset? Shared(Asset? asset) => asset is null || assets.TryAdd(asset.Id, asset) ? asset : assets[asset.Id];

        foreach (var portfolio in portfolios)
        {
            foreach (var transaction in portfolio.Transactions)
                transaction.Asset = Shared(transaction.Asset);

            foreach (var action in portfolio.CorporateActions)
                action.Asset = Shared(action.Asset);

            foreach (var position in portfolio.Positions)
                position.Asset = Shared(position.Asset)!;
        }

        return portfolios;
    }

    private static void WriteCache(Guid userId, List<Portfolio> portfolios)
    {
        var json = JsonSerializer.Serialize(new PersistedPortfolios { Portfolios = portfolios }, _jsonOptions);
        File.WriteAllText(GetDataFile(userId), json);
    }

    private static string GetDataFolder()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "CYSAREN Investor Suite");

        // The folder is created on every call, so writing the file never fails because the folder
        // is missing.
        Directory.CreateDirectory(folder);

        return folder;
    }

    private static string GetDataFile(Guid userId)
        => Path.Combine(GetDataFolder(), $"{FileName}_{userId}.json");
}
