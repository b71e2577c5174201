/*
 * Periodically removes entries from a shared observable collection whose timestamp, taken through
 * the caller's selector, is older than a threshold. StartAsync launches one background loop unless
 * one is already running. StopAsync cancels the loop, waits for it and resets the state so the
 * monitor can be started again. Each pass removes stale items under a lock and raises Changed only
 * when something was removed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObmeLor.Core;

namespace ObmeLor.Avalonia.Platform;

public class StaleItemMonitor<T>
{
    private readonly CoreObservableCollection<T> _items;
    /// <summary>
    /// The result is compared against DateTime.UtcNow, so a local-time value is off by the UTC
    /// offset.
    /// </summary>
    private readonly Func<T, DateTime> _timestampSelector;
    private readonly Func<T, string> _displaySelector;
    private readonly TimeSpan _staleThreshold;
    private readonly TimeSpan _pollInterval;
    private readonly object _lock = new();

    private CancellationTokenSource? _cts;
    private Task? _monitorTask;

    public event EventHandler? Changed;

    public StaleItemMonitor(
        CoreObservableCollection<T> items,
        Func<T, DateTime> timestampSelector,
        Func<T, string> displaySelector,
        TimeSpan staleThreshold,
        TimeSpan pollInterval)
    {
        _items = items ?? throw new ArgumentNullException(nameof(items));
        _timestampSelector = timestampSelector ?? throw new ArgumentNullException(nameof(timestampSelector));
        _displaySelector = displaySelector ?? throw new ArgumentNullException(nameof(displaySelector));
        _staleThreshold = staleThreshold;
        _pollInterval = pollInterval;
    }

    public Task StartAsync()
    {
        // Returns at once if a loop is still running, so repeated calls never start a second one.
        if (_monitorTask is { IsCompleted: false })
            return Task.CompletedTask;

        _cts = new CancellationTokenSource();
        _monitorTask = Task.Run(() => MonitorLoop(_cts.Token));
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (_monitorTask is null || _cts is null)
            return;
        
        _cts.Cancel();
        
        try
        {
            // MonitorLoop catches the cancellation and breaks out, so this await normally
            // completes without throwing.
            await _monitorTask;
            
        }
        catch (System.OperationCanceledException)
        {
        }
        finally
        {
            _cts.Dispose();
            _cts = null;
            _monitorTask = null;
        }
    }

    private async Task MonitorLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                RemoveStaleItems();
                // The delay honours the token, so StopAsync interrupts the wait instead of sitting
                // out a full interval.
                await Task.Delay(_pollInterval, token);
            }
            catch (System.OperationCanceledException)
            {
                break;
            }
            catch (Exception)
            {
            }
        }
    }

    private void RemoveStaleItems()
    {
        var now = DateTime.UtcNow;
        lock (_lock)
        {
            // For example, with a 30 s threshold an item stamped 31 s before now is removed, while
            // one stamped exactly 30 s before is kept, because the test is strictly greater.
            var stale = _items.Where(item => (now - _timestampSelector(item)) > _staleThreshold).ToArray();
            if (stale.Any())
            {
                _items.RemoveAll(x => stale.Contains(x));
                
                // Raised inside the lock, on the monitor's background thread.
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
