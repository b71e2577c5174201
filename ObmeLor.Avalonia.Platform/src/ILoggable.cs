/*
 * Gives a type a settable, nullable Logger that may stay unset.
 */
using ObmeLor.Core;

namespace ObmeLor.Avalonia.Platform;

public interface ILoggable
{
    Logger? Logger { get; set; }
}
