/*
 * RunInstaller(true) lets installer tools find this class; all behaviour comes from PRSInstaller.
 */
using System.ComponentModel;
using System.Security;
using System.ServiceProcess;
using Newtonsoft.Json;
using ObmeLor.Core;
using ObmeLor.Rpc;
using PRSServices;


namespace PRSServer.Services
{
    [RunInstaller(true)]
    public class PRSServerInstaller : PRSInstaller
    {
        public PRSServerInstaller()
        {
        }
    }
}
