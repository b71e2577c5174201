/*
 * Delegate given an entity and its field values keyed by name; returns a bool.
 */
using System.Collections.Generic;

namespace ObmeLor.Core;

public delegate bool ImportPostProcessEvent(object sender, object entity, Dictionary<string, string> values);
