/*
 * Declares a callback type that takes a lookup generator and a list of lookup entries.
 */
using System.Collections.Generic;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace ObmeLor.Core;


public delegate void GenerateLookupsHandler(ILookupGenerator generator, List<LookupEntry> entries);
