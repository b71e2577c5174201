/*
 * Declares a callback type that returns a sequence of strings.
 */
using System.Collections.Generic;

namespace ObmeLor.Core;

public delegate IEnumerable<string> GetVariables();
