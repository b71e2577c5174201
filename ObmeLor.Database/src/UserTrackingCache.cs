/*
 * Process-wide shared state: a thread-safe bag of UserTracking records, and a Date starting at
 * DateTime.MinValue.
 */
using System;
using System.Collections.Concurrent;
using ObmeLor.Core;

namespace ObmeLor.Database;

public static class UserTrackingCache
{
    public static ConcurrentBag<UserTracking> Cache = new ConcurrentBag<UserTracking>();

    public static DateTime Date = DateTime.MinValue;
}
