/*
 * Adapts an enumerator over NPOI sheets into one over Sheet wrappers bound to a Spreadsheet,
 * passing MoveNext, Reset and Dispose straight through. Each read of Current builds a new Sheet
 * around the NPOI sheet at the current position, so two reads give distinct wrappers over the same
 * sheet.
 */
using System.Collections;
using System.Collections.Generic;
using NPOI.SS.UserModel;

namespace ObmeLor.Scripting;

public class SheetEnumerator : IEnumerator<Sheet>
{
    public Spreadsheet Spreadsheet { get; }

    private IEnumerator<NPOI.SS.UserModel.ISheet> _enumerator { get; }

    public Sheet Current => new Sheet(_enumerator.Current, Spreadsheet);

    object IEnumerator.Current => new Sheet(_enumerator.Current, Spreadsheet);

    internal SheetEnumerator( IEnumerator<NPOI.SS.UserModel.ISheet> enumerator, Spreadsheet spreadsheet )
    {
        _enumerator = enumerator;
        Spreadsheet = spreadsheet;
    }

    public void Dispose()
    {
        _enumerator.Dispose();
    }

    public bool MoveNext()
    {
        return _enumerator.MoveNext();
    }

    public void Reset()
    {
        _enumerator.Reset();
    }
}
