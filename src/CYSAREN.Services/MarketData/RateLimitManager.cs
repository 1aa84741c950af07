/*
 * Counts each provider's requests by UTC timestamp under one lock and answers whether one more
 * request fits its per-minute and per-day limits. CanExecute only checks, so callers record each
 * request with RegisterRequest. Provider names match case-insensitively.
 */
namespace CYSAREN.Services.MarketData;

/// <summary>
/// Registro local de las peticiones hechas a cada proveedor: dice si otra petición cabe todavía
/// en su cuota por minuto y por día.
/// </summary>
public sealed class RateLimitManager
{
    private static readonly RateLimitManager _instance = new();
    public static RateLimitManager Instance => _instance;

    private readonly object _lock = new();
    private readonly Dictionary<string, List<DateTime>> _requests = new(StringComparer.OrdinalIgnoreCase);

    private RateLimitManager() { }

    public bool CanExecute(string providerName, ProviderLimits limits)
    {
        var now = DateTime.UtcNow;
        lock (_lock)
        {
            if (!_requests.TryGetValue(providerName, out var times))
                return true;

            // Entries a day old or older are dropped only here, so a list keeps growing until the
            // next check.
            times.RemoveAll(t => now - t >= TimeSpan.FromDays(1));
            if (limits.RequestsPerDay > 0 && times.Count >= limits.RequestsPerDay)
                return false;

            // With a limit of 60 per minute and 60 timestamps younger than a minute, the answer is
            // false.
            return limits.RequestsPerMinute <= 0 ||
                   times.Count(t => now - t < TimeSpan.FromMinutes(1)) < limits.RequestsPerMinute;
        }
    }

    public void RegisterRequest(string providerName)
    {
        lock (_lock)
        {
            if (!_requests.TryGetValue(providerName, out var times))
                _requests[providerName] = times = new List<DateTime>();
            times.Add(DateTime.UtcNow);
        }
    }
}
