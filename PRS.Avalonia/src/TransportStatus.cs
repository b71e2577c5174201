/*
 * Transport connection states: bad configuration, no connection, OK, or none.
 */
using System.Runtime.CompilerServices;
using Avalonia.Platform.Storage;
using PRS.Avalonia;

namespace PRS.Avalonia;

public enum TransportStatus
{
    BadConfiguration,
    NoConnection,
    OK,
    None
}
