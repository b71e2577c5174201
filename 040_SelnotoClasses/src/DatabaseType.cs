using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// The stored values follow declaration order, so reordering changes the meaning of saved
    /// values.
    /// </summary>
    public enum DatabaseType
    {
        Standalone, Networked, Local, RPC
    }
}
