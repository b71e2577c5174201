/*
 * Windows service built on PRSService that turns the Type in ServerSettings into the matching
 * engine instance.
 */
using System;
using System.Reflection.Emit;
using System.Security;
using System.ServiceProcess;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using PRSServer.Properties;
using PRSServices;
using Task = System.Threading.Tasks.Task;

namespace PRSServer
{
    class PRSServerService : PRSService
    {
        public PRSServerService(string serviceName) : base(serviceName)
        {
        }

        protected override IEngine CreateEngine(ServerSettings settings)
        {
            // Six server types map to engines; any other Type returns null.
            if (settings.Type == ServerType.Database)
                return new DatabaseEngine();
            if (settings.Type == ServerType.GPS)
                return new GPSEngine();
            if (settings.Type == ServerType.AutoDiscovery)
                return new AutoDiscoveryEngine();
            if (settings.Type == ServerType.Schedule)
                return new ScheduleEngine();
            if (settings.Type == ServerType.Web)
                return new WebEngine();
            if (settings.Type == ServerType.Certificate)
                return new CertificateEngine();
            return null;
        }
        
    }
}
