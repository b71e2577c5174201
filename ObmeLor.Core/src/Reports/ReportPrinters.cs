/*
 * A process-wide registry of printer names. Register adds a name only once, and All returns a new
 * array copy of the current list.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace ObmeLor.Core.Reports;

public static class ReportPrinters
{

    private static readonly List<String> _printers = new List<String>();

    public static String[] All => _printers.ToArray();
    
    public static void Register(String printer)
    {
        // Contains compares strings case-sensitively, so names that differ only in case are both
        // kept.
        if (!_printers.Contains(printer))
            _printers.Add(printer);
    }

}
