/*
 * Declares the handler signature for disconnection events, carrying DisconnectedEventArgs.
 */
using System.Runtime.CompilerServices;

namespace PRS.Avalonia;

public delegate void DisconnectedEventHandler(object sender, DisconnectedEventArgs args);
