/*
 * Holds two process-wide in-memory caches behind one lock: search results by query key for five
 * minutes and quotes by ticker for thirty seconds. Keys are trimmed and upper-cased on every read
 * and write, so " aapl " and "AAPL" share an entry. Expired entries are only removed when a read
 * finds them, and callers receive the stored objects themselves.
 */
using System;
using System.Collections.Generic;
using CYSAREN.Domain.Entities;
using CYSAREN.Services.MarketData;

namespace CYSAREN.Services.MarketServices;

/// <summary>
/// A private constructor and the static instance mean every caller shares the same dictionaries and
/// lock.
/// </summary>
public sealed class MarketCacheService
{
    private sealed class CacheEntry
    {
        public DateTime Expiration { get; init; }

        public List<AssetSearchResult> Assets { get; init; } = new();
    }

    private sealed class QuoteCacheEntry
    {
        public DateTime Expiration { get; init; }

        public MarketQuote Quote { get; init; } = new();
    }

    private static readonly MarketCacheService _instance = new();

    public static MarketCacheService Instance => _instance;

    private readonly Dictionary<string, CacheEntry> _cache = new();
    private readonly object _lock = new();

    /// <summary>
    /// Lifetime of search entries only; quote entries use the fixed thirty seconds in StoreQuote.
    /// </summary>
    private readonly TimeSpan _lifeTime = TimeSpan.FromMinutes(5);

    private readonly Dictionary<string, QuoteCacheEntry> _quotes = new();

    private MarketCacheService() { }

    public bool TryGet(
        string key,
        out List<AssetSearchResult> assets)
    {
        assets = null;

        // A null key throws here, before the lock is taken.
        key = key.Trim().ToUpperInvariant();

        lock (_lock)
        {
            if (!_cache.TryGetValue(key, out var entry))
                return false;

            // An expired entry is removed during the read, so the dictionary shrinks only as stale
            // keys are looked up again.
            if (DateTime.UtcNow > entry.Expiration)
            {
                _cache.Remove(key);
                return false;
            }

            assets = entry.Assets;
            return true;
        }
    }

    public void Store(
        string key,
        List<AssetSearchResult> assets)
    {
        key = key.Trim().ToUpperInvariant();

        lock (_lock)
        {
            // Storing under an existing key replaces the entry and restarts its five-minute
            // lifetime.
            _cache[key] = new CacheEntry
            {
                Assets = assets,
                Expiration = DateTime.UtcNow + _lifeTime
            };
        }
    }

    public bool TryGetQuote(
        string ticker,
        out MarketQuote quote)
    {
        quote = null;

        ticker = ticker.Trim().ToUpperInvariant();

        lock (_lock)
        {
            if (!_quotes.TryGetValue(ticker, out var entry))
                return false;

            if (DateTime.UtcNow > entry.Expiration)
            {
                _quotes.Remove(ticker);
                return false;
            }

            quote = entry.Quote;
            return true;
        }
    }

    public void StoreQuote(
        MarketQuote quote)
    {
        lock (_lock)
        {
            // The key comes from the quote's own Ticker, so a null Ticker throws inside the lock
            // and nothing is stored.
            _quotes[quote.Ticker.Trim().ToUpperInvariant()] =
                new QuoteCacheEntry
                {
                    Quote = quote,
                    Expiration =
                        DateTime.UtcNow
                        .AddSeconds(30)
                };
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _cache.Clear();
            _quotes.Clear();
        }
    }

    public int Count
    {
        get
        {
            lock (_lock)
            {
                return
                    _cache.Count +
                    _quotes.Count;
            }
        }
    }

    /// <summary>
    /// Clears only the search cache; cached quotes stay until they expire or Clear or RemoveQuote
    /// removes them.
    /// </summary>
    public void ClearAll()
    {
        lock (_lock)
        {
            _cache.Clear();
        }
    }

    /// <summary>
    /// The normalized ticker is removed from both dictionaries, including any search entry stored
    /// under the same text.
    /// </summary>
    public void RemoveQuote(string ticker)
    {
        var key =
            ticker.Trim()
            .ToUpperInvariant();

        lock (_lock)
        {
            _cache.Remove(key);
            _quotes.Remove(key);
        }
    }
}
