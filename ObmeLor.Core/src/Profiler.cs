using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ObmeLor.Core;

/// <summary>
/// Creates a stopwatch to profile code performance. On creation, the stopwatch is started, and it is stopped on disposal with logging (if set)to system log
/// </summary>
public class Profiler : IDisposable
{
        private Stopwatch? _stopwatch;
        private bool _logOnDispose;
        /// <summary>
        /// Appended straight after MethodName in the log text. The base class leaves it null;
        /// Profiler&lt;T&gt; sets it to the type's short name.
        /// </summary>
        public string ClassName { get; set; }
        protected string? MethodName { get; set; }

        /// <summary>
        /// The caller's member name is captured automatically, and timing starts here.
        /// </summary>
        public Profiler(bool logOnDispose, [CallerMemberName] string methodName = "")
        {
                _logOnDispose = logOnDispose;
                MethodName = methodName;
                _stopwatch = new Stopwatch();
                _stopwatch.Start();
        }

        public long GetElapsedMilliseconds()
        {
                return _stopwatch.ElapsedMilliseconds;
        }
        
        public void Pause()
        {
                _stopwatch.Stop();
        }

        public void Resume()
        {
                _stopwatch.Start();
        }

        /// <summary>
        /// Returns the time elapsed so far and starts timing again from zero.
        /// </summary>
        public long Restart()
        {
                var ms = _stopwatch.ElapsedMilliseconds;
                _stopwatch.Restart();
                return ms;
        }

        /// <summary>
        /// Each Log overload stops the stopwatch, writes the elapsed time as a debug entry and
        /// restarts from zero, so successive calls time consecutive sections.
        /// </summary>
        public void Log()
        {
                _stopwatch.Stop();
                Logger.Send(LogType.Debug, "", $"- {MethodName}{ClassName}() returned in {_stopwatch.ElapsedMilliseconds}ms");
                _stopwatch.Restart();
        }
        
        public void Log(int count)
        {
                _stopwatch.Stop();
                Logger.Send(LogType.Debug, "", $"- {MethodName}{ClassName}() returned {count} items in {_stopwatch.ElapsedMilliseconds}ms");
                _stopwatch.Restart();
        }
        
        public void Log(string name)
        {
                _stopwatch.Stop();
                Logger.Send(LogType.Debug, "", $"- {MethodName}{ClassName}() [{name}] returned in {_stopwatch.ElapsedMilliseconds}ms");
                _stopwatch.Restart();
        }
        
        /// <summary>
        /// Uses string.Format, so the placeholders in format must match values. MethodName and
        /// ClassName are not included in this entry.
        /// </summary>
        public void Log(string format, params object[] values)
        {
                _stopwatch.Stop();
                Logger.Send(LogType.Debug, "", $"- [{string.Format(format, values)}] returned in {_stopwatch.ElapsedMilliseconds}ms");
                _stopwatch.Restart();
        }

        /// <summary>
        /// Logs before clearing the stopwatch. Any other member called after disposal, or a second
        /// logging Dispose, reaches a null stopwatch and throws.
        /// </summary>
        public void Dispose()
        {
                if(_logOnDispose) Log();
                _stopwatch?.Stop();
                _stopwatch = null;
        }
        
        /// <summary>
        /// Same as Dispose, except that the log entry includes count.
        /// </summary>
        public void Dispose(int count)
        {
                if (_logOnDispose) Log(count);
                _stopwatch?.Stop();
                _stopwatch = null;
        }
}

/// <summary>
/// Creates a stopwatch to profile code performance. On creation, the stopwatch is started, and it is stopped on disposal with logging (if set)to system log
/// Generic object creation prevents oversend in overloaded classes
/// </summary>
public class Profiler<T> : Profiler
{
        public Profiler(bool logOnDispose, [CallerMemberName] string methodName = "") : base(logOnDispose, methodName)
        {
                ClassName = typeof(T).Name.Split('.').Last();
        }
}
