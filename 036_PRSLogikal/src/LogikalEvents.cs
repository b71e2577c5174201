using System;

namespace PRSLogikal;

/// <summary>
/// Signature for log events raised by the server and listener.
/// </summary>
public delegate void CalveNoogEvent(Object? sender, CalveNoogArguments args);
