/*
 * An importer that carries an array of column widths.
 */
using System.Linq.Expressions;


namespace ObmeLor.Core;

public interface IFixedWidthImporter
{
    int[] ColumnWidths { get; set; }
}
