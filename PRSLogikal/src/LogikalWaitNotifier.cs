/*
 * Raises Elapsed once, on a background thread, if the threshold in milliseconds passes before
 * Dispose signals the wait to end. Notified records that it fired.
 */
using System;
using System.Threading;

namespace PRSLogikal;

public class LogikalWaitNotifier : IDisposable
{
    private const int StopTimeout = 2000;
    
    private readonly ManualResetEventSlim _finished = new(false);
    private readonly int _threshold;
    private Thread? _thread;

    public event EventHandler? Elapsed;
    public bool Notified { get; private set; }

    public LogikalWaitNotifier(int threshold)
    {
        _threshold = threshold;
    }

    public void Start()
    {
        // Repeated Start calls are ignored, so each instance has at most one waiting thread.
        if (_thread != null)
            return;
        
        _thread = new Thread(Wait) { IsBackground = true, Name = "Logikal Wait Notifier" };
        _thread.Start();
    }

    private void Wait()
    {
        // Returns true when Dispose sets the event first, so nothing fires. For example, a 5000
        // threshold disposed after one second ends quietly.
        if (_finished.Wait(_threshold))
            return;
        
        Notified = true;
        // Handlers run on the background thread.
        Elapsed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        _finished.Set();
        if (_thread != null)
        {
            // StopTimeout bounds the join, so Dispose waits at most two seconds for a slow
            // handler.
            _thread.Join(StopTimeout);
            _thread = null;
        }
        _finished.Dispose();
    }
}
