/*
 * Runs PortfolioHistoryService.UpdateTodayAsync for one portfolio on a timer, first five seconds
 * after Start and then every fifteen minutes, until Stop or Dispose. An interlocked flag keeps a
 * tick from starting while the previous run is still going. Exceptions from a run are swallowed,
 * so the next tick retries.
 */
using CYSAREN.Domain.Entities;

namespace CYSAREN.Services.PortfolioServices;

public sealed class PortfolioHistoryScheduler : IDisposable
{
    private readonly PortfolioHistoryService _historyService;
    private readonly Portfolio _portfolio;

    private Timer? _timer;
    /// <summary>
    /// Holds 1 while a refresh runs and 0 otherwise; it is changed only through Interlocked.
    /// </summary>
    private int _running;
    /// <summary>
    /// Makes repeated Start or Stop calls no-ops; Stop clears it, so Start can create a new timer
    /// later.
    /// </summary>
    private bool _started;

    public PortfolioHistoryScheduler(Portfolio portfolio)
    {
        ArgumentNullException.ThrowIfNull(portfolio);

        _portfolio = portfolio;
        _historyService = new PortfolioHistoryService();
    }

    public void Start()
    {
        if (_started)
        {
            return;
        }

        _started = true;

        _timer = new Timer(
            TimerCallback,
            null,
            dueTime: TimeSpan.FromSeconds(5),
            period: TimeSpan.FromMinutes(15));
    }

    public void Stop()
    {
        if (!_started)
        {
            return;
        }

        _started = false;

        // Disabling the timer before disposing it stops future ticks, though a callback already
        // running still finishes.
        _timer?.Change(
            Timeout.InfiniteTimeSpan,
            Timeout.InfiniteTimeSpan);

        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>
    /// Because this is async void, an exception escaping here could not be observed by a caller,
    /// which is why every exception is caught.
    /// </summary>
    private async void TimerCallback(object? state)
    {
        // Prevent overlapping refresh runs
        if (Interlocked.Exchange(ref _running, 1) == 1)
        {
            return;
        }

        try
        {
            await _historyService.UpdateTodayAsync(_portfolio);
        }
        catch
        {
            // Ignore transient market data / network failures.
            // Next timer tick will retry automatically.
        }
        finally
        {
            // The reset sits in finally so that a failed run does not block every later tick.
            Interlocked.Exchange(ref _running, 0);
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
