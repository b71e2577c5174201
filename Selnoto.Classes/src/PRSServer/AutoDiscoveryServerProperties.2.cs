/*
 * Server properties whose only addition is reporting the AutoDiscovery server type.
 */
using System;

using ObmeLor.Core;

namespace PRSServer;

public class AutoDiscoveryServerProperties : ServerProperties
{
    public override ServerType Type() => ServerType.AutoDiscovery;
}
