using System;

using ObmeLor.Core;

namespace PRSServer;

/// <summary>
/// Certificate service settings; only the inherited properties apply.
/// </summary>
public class CertificateEngineProperties : ServerProperties
{
    public override ServerType Type() => ServerType.Certificate;
}
