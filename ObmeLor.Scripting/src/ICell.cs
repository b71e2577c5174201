/*
 * Script-facing contract for one cell, whose CellType adds Date, which NPOI has no cell kind for.
 * It has getters with nullable or default results, and setters that return an ICell for chaining.
 */
using System;

namespace ObmeLor.Scripting;

public enum CellType
{
    Formula,
    Numeric,
    Error,
    String,
    Boolean,
    Blank,
    Unknown,
    Date
}

public interface ICell
{
    IRow Row { get; }

    CellType GetCellType();

    string GetValue();

    bool? GetBoolValue();
    double? GetDoubleValue();
    DateTime GetDateTimeValue();
    byte? GetByteValue();

    ICell SetValue( bool value );
    ICell SetValue( string value );
    ICell SetValue( double value );
    ICell SetValue( DateTime value );
    ICell SetValue( byte value );
    ICell SetBlank();

    ICellStyle GetStyle();
    ICell SetStyle( ICellStyle style );
}
