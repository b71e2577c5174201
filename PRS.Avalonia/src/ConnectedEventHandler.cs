/*
 * Declares the handler signature for connection events, carrying ConnectedEventArgs.
 */
namespace PRS.Avalonia;

public delegate void ConnectedEventHandler(object sender, ConnectedEventArgs args);
