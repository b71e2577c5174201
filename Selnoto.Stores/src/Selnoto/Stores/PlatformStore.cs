/*
 * Holds one process-wide in-memory list of platform and version entries keyed by user ID, created
 * once by the static constructor.
 */
using System;
using System.Collections.Generic;
using ObmeLor.Core;

namespace Selnoto.Stores;

public class UserPlatform
{
    public string UserID { get; set; }
    public Platform Platform { get; set; }
    public string Version { get; set; }
}

public static class PlatformCache
{
    static PlatformCache() => Platforms = new List<UserPlatform>();

    public static List<UserPlatform> Platforms { get; }
}
