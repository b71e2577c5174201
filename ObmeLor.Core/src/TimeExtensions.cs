/*
 * Rounds a TimeSpan down, up or to the nearest multiple of an interval, working from the tick
 * remainder.
 */
using System;

namespace ObmeLor.Core;

public static class TimeExtensions {
    
    
    public static TimeSpan Floor(this TimeSpan timespan, TimeSpan interval)
    {
        // A zero interval throws DivideByZeroException. A negative span moves toward zero: -14 min
        // with a 10-minute interval gives -10.
        return timespan.Subtract(new TimeSpan(timespan.Ticks % interval.Ticks));
    }
    
    public static TimeSpan Ceiling(this TimeSpan timespan, TimeSpan interval)
    {
        var overflow = timespan.Ticks % interval.Ticks;

        return overflow == 0 ? timespan : timespan.Add(new TimeSpan(interval.Ticks - overflow));
    }
    
    public static TimeSpan Round(this TimeSpan timespan, TimeSpan interval)
    {
        // Ties round up. For example, 15 min with a 10-minute interval gives (15+5)%10 = 0, so 5
        // is added and the result is 20.
        var halfIntervalTicks = ((interval.Ticks + 1) >> 1);

        return timespan.Add(new TimeSpan(halfIntervalTicks - ((timespan.Ticks + halfIntervalTicks) % interval.Ticks)));
    }


}
