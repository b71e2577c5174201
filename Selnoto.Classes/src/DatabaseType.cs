/*
 * Enumerates database connection modes; Server, Client, Development and Legacy equal Standalone,
 * and Remote, Rest and Service equal Networked.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public enum DatabaseType
    {
        Standalone, Networked, Local, RPC,
        Server = Standalone, Client = Standalone, Development = Standalone, Legacy = Standalone, Remote = Networked, Rest = Networked, Service = Networked, LocalServer = Local
    }
}
