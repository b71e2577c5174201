/*
 * Contract for a workbook, covering finding, creating and enumerating sheets, creating cell styles
 * and data formats, and writing to a stream or a named file.
 */
using System.Collections.Generic;
using System.IO;

namespace ObmeLor.Scripting;

public interface ISpreadsheet
{
    ISheet GetSheet( int index );
    ISheet GetSheet( string name );

    ISheet NewSheet( string name );
    ISheet NewSheet();

    IEnumerable<ISheet> Sheets();
    IEnumerator<ISheet> SheetEnumerator();

    ICellStyle NewStyle();
    IDataFormat GetDataFormat( string format );

    void Write( FileStream file );
    void Write( string filename, FileMode mode = FileMode.Create );
}
