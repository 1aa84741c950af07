using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using CYSAREN.Domain.Entities;

namespace CYSAREN.Services.Metadata;

/// <summary>
/// OpenFIGI (Bloomberg, sin API key).
/// Id principal: POST /v3/mapping { idType: TICKER, idValue: X }.
/// ISIN: idType ID_ISIN en llamada aparte (ResolveIsinAsync / PrefetchIsinsAsync).
/// Respuesta: array; data[0] recomendado. Política: 200 = ok, cualquier otro código = sin resultado.
/// </summary>
public sealed class OpenFigiMetadataProvider : IMetadataProvider
{
    /// <summary>
    /// Nº de trabajos ID_ISIN por POST /v3/mapping al precargar en bloque los ISIN
    /// antes de su consulta individual.
    /// </summary>
    private const int MaxJobsPerRequest = 10;

    /// <summary>
    /// One HttpClient is shared by all instances. Timeouts after 15 seconds surface as exceptions
    /// and end in the catch blocks.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Cache por ISIN en memoria. Vacía al reiniciar la app.</summary>
    private static readonly ConcurrentDictionary<string, AssetMetadata> IsinCache =
        new(StringComparer.OrdinalIgnoreCase);

    public string Name => "OpenFIGI";
    public int Priority => 100;
    public bool IsEnabled => true;

    public Task<bool> IsAvailableAsync() => Task.FromResult(true);

    public Task<AssetMetadata?> GetMetadataAsync(string ticker)
        => QueryAsync("TICKER", ticker);

    /// <summary>
    /// Resuelve un ISIN → (ticker, exchCode) desde la cache de registro (primero) o, si
    /// no está, por query individual. Para ISIN españoles prioriza la venue española.
    /// </summary>
    public async Task<AssetMetadata?> ResolveIsinAsync(string isin)
    {
        // A null or blank ISIN returns null without a network call.
        var key = (isin ?? string.Empty).Trim().ToUpperInvariant();
        if (key.Length == 0) return null;

        // A single ISIN goes through the batch path, so its result, including a null no-data mark,
        // lands in the cache.
        if (!IsinCache.ContainsKey(key))
            await QueryIsinBatchAsync(new[] { key });

        return IsinCache.TryGetValue(key, out var hit) ? hit : null;
    }

    /// <summary>
    /// Precarga en lote el registro OpenFIGI de un conjunto de ISIN (lotes de 10). Tras
    /// esto <see cref="ResolveIsinAsync"/> responde desde cache sin red por cada valor.
    /// </summary>
    public static async Task PrefetchIsinsAsync(IEnumerable<string> isins)
    {
        // Only 12-character values are queried, deduplicated, skipping cached ones. Example: 25
        // new ISINs give 3 POSTs of 10, 10 and 5.
        var pending = isins
            .Where(i => !string.IsNullOrWhiteSpace(i))
            .Select(i => i.Trim().ToUpperInvariant())
            .Where(i => i.Length == 12)
            .Distinct()
            .Where(i => !IsinCache.ContainsKey(i))
            .ToList();

        foreach (var batch in pending.Chunk(MaxJobsPerRequest))
        {
            await QueryIsinBatchAsync(batch);
        }
    }

    /// <summary>
    /// POST /v3/mapping con jobs ID_ISIN y parsea cada respuesta en orden
    /// (responses[i] corresponde a jobs[i]) a la cache por ISIN. Marca con null las
    /// entradas sin data para evitar reintentos inútiles; las que traen error no se
    /// cachean y se reintentan.
    /// </summary>
    private static async Task QueryIsinBatchAsync(IReadOnlyList<string> isins)
    {
        var body = JsonSerializer.Serialize(isins.Select(i => new { idType = "ID_ISIN", idValue = i }));
        try
        {
            using var response = await Http.PostAsync(
                "https://api.openfigi.com/v3/mapping",
                new StringContent(body, System.Text.Encoding.UTF8, "application/json"));
            // A non-success status leaves the cache untouched, so these ISINs are retried on the
            // next query.
            if (!response.IsSuccessStatusCode) return;

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Array) return;

            // Responses map to jobs by position. A shorter array leaves the trailing ISINs
            // uncached.
            for (var i = 0; i < isins.Count && i < root.GetArrayLength(); i++)
            {
                var entry = root[i];
                if (entry.TryGetProperty("error", out _)) continue; // too-many-requests → reintenta después
                // An entry with no data, or no ticker, is cached as null.
                IsinCache[isins[i]] = ParseEntry(isins[i], entry);
            }
        }
        catch
        {
            // fallo de red puntual: se reintentará en la próxima consulta
        }
    }

    private static async Task<AssetMetadata?> QueryAsync(string idType, string idValue)
    {
        var body = $"[{{\"idType\":\"{idType}\",\"idValue\":\"{idValue}\"}}]";
        using var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");

        try
        {
            using var response = await Http.PostAsync(
                "https://api.openfigi.com/v3/mapping",
                content);

            if (!response.IsSuccessStatusCode) return null;
            var json = await response.Content.ReadAsStringAsync();
            // Parsing runs inside the try, so a body that is not a JSON array yields null.
            return ParseResponse(idValue, json);
        }
        catch
        {
            return null;
        }
    }

    private static AssetMetadata? ParseResponse(string queriedValue, string responseBody)
    {
        using var doc = JsonDocument.Parse(responseBody);
        var results = doc.RootElement;
        if (results.GetArrayLength() == 0) return null;
        return ParseEntry(queriedValue, results[0]);
    }

    /// <summary>
    /// Extrae ticker/nombre/exchCode de una entrada {"data":[…]}. Si el valor
    /// consultado empieza por ES (ISIN español), prioriza el resultado con exchCode
    /// SM/SQ/SN (Bolsa española) frente a la primera venue devuelta.
    /// </summary>
    private static AssetMetadata? ParseEntry(string queriedValue, JsonElement entry)
    {
        // "data" must be an array. Otherwise GetArrayLength throws, and in a batch the remaining
        // entries stay uncached.
        if (!entry.TryGetProperty("data", out var data) || data.GetArrayLength() == 0) return null;

        var best = data[0];
        // For ES-prefixed values, the first SM/SQ/SN venue wins. Without one, data[0] is kept.
        if (queriedValue.StartsWith("ES", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var item in data.EnumerateArray())
            {
                if (item.TryGetProperty("exchCode", out var ec)
                    && ec.GetString() is "SM" or "SQ" or "SN")
                {
                    best = item;
                    break;
                }
            }
        }

        var ticker = best.TryGetProperty("ticker", out var t) ? t.GetString() ?? "" : "";
        var name = best.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
        var exch = best.TryGetProperty("exchCode", out var e) ? e.GetString() ?? "" : "";

        // An entry without a ticker counts as no result.
        if (string.IsNullOrWhiteSpace(ticker)) return null;

        return new AssetMetadata
        {
            Success = true,
            Provider = "OpenFIGI",
            Ticker = ticker,
            CompanyName = name,
            ExchangeName = exch,
            Isin = AiServices.DividendConsultService.LooksLikeIsin(queriedValue) ? queriedValue : string.Empty,
            LastUpdate = DateTime.UtcNow
        };
    }
}
