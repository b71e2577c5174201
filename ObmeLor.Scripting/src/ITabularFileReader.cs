/*
 * Contract for reading tabular data after a header, one line at a time, either as dictionaries or
 * as value lists.
 */
using System.Collections.Generic;

namespace ObmeLor.Scripting;

public interface ITabularFileReader
{
    Dictionary<string, int> Columns { get; set; }

    bool EndOfData { get; }

    bool ReadHeader();
    bool SkipLine();
    Dictionary<string, object> ReadLine();
    IList<string> ReadLineValues();
}
