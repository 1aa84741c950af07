/*
 * Keeps a per-provider failure count in one process-wide instance and blocks a provider for two
 * minutes after three failures. Callers ask CanExecute before using a provider, then report the
 * outcome through RegisterSuccess or RegisterFailure, and GetInfo returns a snapshot. Every method
 * creates a provider's state on first use and reads or writes it only while holding a lock on that
 * state object.
 */
using System;
using System.Collections.Concurrent;

namespace CYSAREN.Services.MarketData;

public sealed class CircuitBreaker
{
    /// <summary>
    /// Keys use the default string comparison, which is case-sensitive, so "EODHD" and "eodhd" get
    /// separate circuits.
    /// </summary>
    private readonly ConcurrentDictionary<string,CircuitState> _states =
        new();

    private static readonly CircuitBreaker _instance =
        new();

    public static CircuitBreaker Instance
        => _instance;

    /// <summary>
    /// The constructor is private, so Instance is the only object and all callers share the same
    /// circuits.
    /// </summary>
    private CircuitBreaker()
    {
    }

    private sealed class CircuitState
    {
        public int Failures;

        public bool IsOpen;

        public DateTime NextRetry =
            DateTime.MinValue;
    }

    /// <summary>
    /// Indica si un proveedor puede ejecutarse.
    /// </summary>
    public bool CanExecute(
        string provider)
    {
        var state =
            _states.GetOrAdd(
                provider,
                _ => new CircuitState());

        // The three fields are plain fields that threads share, so every access locks the same
        // state object to keep them consistent with each other.
        lock (state)
        {
            if (!state.IsOpen)
            {
                return true;
            }

            // When the wait has passed, the circuit closes fully and the count restarts at zero,
            // so it takes three new failures to open it again.
            if (DateTime.UtcNow >= state.NextRetry)
            {
                state.IsOpen = false;
                state.Failures = 0;

                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Registrar éxito.
    /// Resetea el circuito.
    /// </summary>
    public void RegisterSuccess(
        string provider)
    {
        var state =
            _states.GetOrAdd(
                provider,
                _ => new CircuitState());

        lock (state)
        {
            state.Failures = 0;
            state.IsOpen = false;
        }
    }

    /// <summary>
    /// Registrar fallo.
    /// </summary>
    public void RegisterFailure(
        string provider)
    {
        var state =
            _states.GetOrAdd(
                provider,
                _ => new CircuitState());

        lock (state)
        {
            state.Failures += 1;

            // A failure while the count is already three or more moves NextRetry forward again.
            // For example, failures at 10:00 and 10:01 leave the provider blocked until 10:03 UTC.
            if (state.Failures >= 3)
            {
                state.IsOpen = true;

                state.NextRetry =
                    DateTime.UtcNow.AddMinutes(2);
            }
        }
    }

    /// <summary>
    /// Devuelve información actual.
    /// </summary>
    public CircuitInfo GetInfo(
        string provider)
    {
        var state =
            _states.GetOrAdd(
                provider,
                _ => new CircuitState());

        lock (state)
        {
            // The values are copied inside the lock so the snapshot never mixes an old IsOpen with
            // a new Failures count.
            return new CircuitInfo
            {
                IsOpen =
                    state.IsOpen,

                Failures =
                    state.Failures,

                NextRetry =
                    state.NextRetry
            };
        }
    }
}

public sealed class CircuitInfo
{
    public bool IsOpen
    {
        get;
        init;
    }

    public int Failures
    {
        get;
        init;
    }

    public DateTime NextRetry
    {
        get;
        init;
    }
}
