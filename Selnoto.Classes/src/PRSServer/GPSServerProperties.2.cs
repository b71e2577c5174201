/*
 * Server properties whose only addition is reporting the GPS server type.
 */
using System;

using ObmeLor.Core;

namespace PRSServer;

public class GPSServerProperties : ServerProperties
{
    public override ServerType Type() => ServerType.GPS;
}
