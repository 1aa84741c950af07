/*
 * Stores a user's broker list in a local JSON file under the Documents folder and, when an access
 * token is present, in that user's row of the Supabase brokers_data table. Save always writes the
 * local file first, then tries to update the remote row and inserts one if nothing was updated.
 * Load prefers the remote copy and refreshes the local file from it. It falls back to the file on
 * an HTTP failure or an exception. When no remote row exists, any cached brokers are uploaded.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

using CYSAREN.Services.Accounts.Supabase;
using CYSAREN.Domain.Entities;

namespace CYSAREN.Services.BrokerServices;

public sealed class BrokerPersistence
{
    private const string FileName = "brokers";
    private readonly HttpClient _http;

    public BrokerPersistence()
    {
        // The publishable key goes out as the apikey header on every request. Requests are sent
        // synchronously with a 20-second timeout.
        _http = new HttpClient { Timeout = System.TimeSpan.FromSeconds(20) };
        _http.DefaultRequestHeaders.Add("apikey", SupabaseAppConfig.Default.PublishableKey);
    }

    // Devuelve false si, con sesión, no se pudo escribir la fila de brokers_data.
    public bool Save(IEnumerable<Broker> brokers, System.Guid userId, string accessToken)
    {
        var list = brokers.ToList();
        WriteCache(userId, list);
        // Without a token the local file is the only store, and that counts as success.
        if (string.IsNullOrEmpty(accessToken))
            return true;

        // Any exception, including a timeout, yields false, but the local file has already been
        // written by then.
        try
        {
            var dataElement = JsonSerializer.SerializeToElement(new PersistedBrokers { Brokers = list });
            var update = new HttpRequestMessage(HttpMethod.Patch,
                $"{SupabaseAppConfig.Default.Url}/rest/v1/brokers_data?user_id=eq.{userId}")
            { Content = JsonContent.Create(new { data = dataElement, updated_at = System.DateTime.UtcNow }) };
            update.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            // Asks the server to echo the updated rows so the response shows whether this user's
            // row exists. On a first save the filter matches nothing and the server returns
            // success with an empty array, so control falls through to the insert below.
            update.Headers.Add("Prefer", "return=representation");

            using var updateResp = _http.Send(update);
            if (updateResp.IsSuccessStatusCode)
            {
                using var stream = updateResp.Content.ReadAsStream();
                var rows = JsonSerializer.Deserialize<SupabaseBrokersRow[]>(stream);
                if (rows is not null && rows.Length > 0)
                    return true;
            }

            // Reached when the update failed or touched no rows.
            var insert = new HttpRequestMessage(HttpMethod.Post,
                $"{SupabaseAppConfig.Default.Url}/rest/v1/brokers_data")
            { Content = JsonContent.Create(new { user_id = userId, data = dataElement }) };
            insert.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            using var insertResp = _http.Send(insert);
            return insertResp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public List<Broker> Load(System.Guid userId, string accessToken)
    {
        if (string.IsNullOrEmpty(accessToken))
            return LoadFromCache(userId);

        return LoadFromSupabase(userId, accessToken);
    }

    private List<Broker> LoadFromSupabase(System.Guid userId, string accessToken)
    {
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get,
                $"{SupabaseAppConfig.Default.Url}/rest/v1/brokers_data?user_id=eq.{userId}&select=data");
            req.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            using var resp = _http.Send(req);
            if (!resp.IsSuccessStatusCode)
                return LoadFromCache(userId);

            using var stream = resp.Content.ReadAsStream();
            var rows = JsonSerializer.Deserialize<SupabaseBrokersRow[]>(stream);
            var row = rows?.FirstOrDefault();
            if (row is null)
                return MigrateCacheToSupabaseIfNeeded(userId, accessToken);

            var persisted = JsonSerializer.Deserialize<PersistedBrokers>(
                row.Data.GetRawText()) ?? new PersistedBrokers();
            // Keeps the local file in step with the server copy for later loads without a session.
            WriteCache(userId, persisted.Brokers);
            return persisted.Brokers;
        }
        catch
        {
            return LoadFromCache(userId);
        }
    }

    private List<Broker> MigrateCacheToSupabaseIfNeeded(System.Guid userId, string accessToken)
    {
        var cached = LoadFromCache(userId);
        // An empty cache is not uploaded, so no remote row is created until Save is called with a
        // list.
        if (cached.Count > 0)
            Save(cached, userId, accessToken);
        return cached;
    }

    private static List<Broker> LoadFromCache(System.Guid userId)
    {
        try
        {
            var path = GetDataFile(userId);
            // A missing file, or one that fails to parse, yields an empty list rather than an
            // error.
            if (!File.Exists(path)) return new List<Broker>();
            var json = File.ReadAllText(path);
            var persisted = JsonSerializer.Deserialize<PersistedBrokers>(json);
            return persisted?.Brokers ?? new List<Broker>();
        }
        catch
        {
            return new List<Broker>();
        }
    }

    private static void WriteCache(System.Guid userId, List<Broker> brokers)
    {
        // Write errors are swallowed, so a local file problem never changes what Save returns.
        try
        {
            var json = JsonSerializer.Serialize(new PersistedBrokers { Brokers = brokers }, _jsonOptions);
            File.WriteAllText(GetDataFile(userId), json);
        }
        catch { }
    }

    private static readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    private sealed class PersistedBrokers
    {
        public List<Broker> Brokers { get; set; } = new();
    }

    private sealed class SupabaseBrokersRow
    {
        [JsonPropertyName("data")]
        public JsonElement Data { get; set; }
    }

    private static string GetDataFolder()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "CYSAREN Investor Suite");
        Directory.CreateDirectory(root);
        return root;
    }

    /// <summary>
    /// Uses one file per user, named brokers_ followed by the user id and .json, inside the CYSAREN
    /// Investor Suite folder.
    /// </summary>
    private static string GetDataFile(System.Guid userId) =>
        Path.Combine(GetDataFolder(), $"{FileName}_{userId}.json");
}
