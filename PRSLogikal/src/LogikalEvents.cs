/*
 * Declares the handler shape for log notifications carrying LogikalLogArguments.
 */
using System;

namespace PRSLogikal;

public delegate void LogikalLogEvent(Object? sender, LogikalLogArguments args);
