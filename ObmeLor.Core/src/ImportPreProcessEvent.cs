/*
 * Delegate given field values keyed by name, with no entity; returns a bool.
 */
using System.Collections.Generic;

namespace ObmeLor.Core;

public delegate bool ImportPreProcessEvent(object sender, Dictionary<string, string> values);
