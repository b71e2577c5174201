/*
 * Lists the server kinds with display descriptions. None is marked not to be stored. Scheduler
 * equals Schedule (3) and CertificateEngine equals Certificate (5).
 */
using System.ComponentModel;

using ObmeLor.Core;

namespace PRSServer;

public enum ServerType
{
    [Description("Database Server")]
    Database,
    [Description("GPS Server")]
    GPS,
    [Description("Auto-Discovery Server")]
    AutoDiscovery,
    [Description("Scheduled Server")]
    Schedule,
    [Description("Web Server")]
    Web,
    [Description("Certificate Server")]
    Certificate,
    
    
    [EnumDoNotStore]
    None,
    Scheduler = Schedule, CertificateEngine = Certificate
}
