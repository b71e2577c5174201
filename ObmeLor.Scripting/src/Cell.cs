/*
 * Wraps one NPOI cell for scripts, turning NPOI's cell kinds into the library's CellType and
 * reading values as text, booleans, numbers, dates or bytes. The readers that return nullable
 * values catch any exception from NPOI or from parsing and give null. The SetValue overloads and
 * SetBlank write straight to the NPOI cell and return this Cell, so calls can be chained. Styles
 * are handled through CellStyle wrappers around the NPOI style, with the owning Row's Sheet used
 * to reach the Spreadsheet.
 */
using System;
using NPOI.HPSF;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Font = System.Drawing.Font;
using IFont = ObmeLor.Scripting.IFont;

namespace ObmeLor.Scripting;

public class Cell : ICell
{
    private NPOI.SS.UserModel.ICell _cell;

    IRow ICell.Row => Row;

    public Row Row { get; }

    internal Cell( NPOI.SS.UserModel.ICell cell, Row row )
    {
        _cell = cell;
        Row = row;
    }

    /// <summary>
    /// Formula is folded into Numeric here. GetCellType never hits that arm because it passes the
    /// cached result type instead. Unlisted NPOI kinds become Unknown.
    /// </summary>
    private CellType ConvertCellType( NPOI.SS.UserModel.CellType type )
    {
        return type switch
        {
            NPOI.SS.UserModel.CellType.Formula => CellType.Numeric,
            NPOI.SS.UserModel.CellType.Numeric => CellType.Numeric,
            NPOI.SS.UserModel.CellType.Error => CellType.Error,
            NPOI.SS.UserModel.CellType.String => CellType.String,
            NPOI.SS.UserModel.CellType.Boolean => CellType.Boolean,
            NPOI.SS.UserModel.CellType.Blank => CellType.Blank,
            _ => CellType.Unknown
        };
    }

    /// <summary>
    /// A formula reports the type of its last cached result, so a formula that evaluated to text
    /// gives String. Date detection runs only for plain numeric cells, so a formula whose number is
    /// date-formatted still reports Numeric.
    /// </summary>
    public CellType GetCellType()
    {
        if( _cell.CellType == NPOI.SS.UserModel.CellType.Formula )
            return ConvertCellType( _cell.CachedFormulaResultType );
        else if( _cell.CellType == NPOI.SS.UserModel.CellType.Numeric && DateUtil.IsCellDateFormatted( _cell ) )
            return CellType.Date;
        else
            return ConvertCellType( _cell.CellType );
    }

    /// <summary>
    /// Formula cells are read from their cached result rather than being evaluated again. Boolean
    /// results become "TRUE" or "FALSE", and errors become their error text. Every other cell uses
    /// the cell's own string form through interpolation.
    /// </summary>
    public string GetValue()
    {
        if( _cell.CellType == NPOI.SS.UserModel.CellType.Formula )
        {
            if( _cell.CachedFormulaResultType == NPOI.SS.UserModel.CellType.Numeric )
            {
                return $"{_cell.NumericCellValue.ToString():F}";
            }

            // Boolean and error cached results are converted to text; any other cached result is
            // read as a string.
            if( _cell.CachedFormulaResultType == NPOI.SS.UserModel.CellType.Boolean )
                return _cell.BooleanCellValue ? "TRUE" : "FALSE";
            if( _cell.CachedFormulaResultType == NPOI.SS.UserModel.CellType.Error )
                return FormulaError.ForInt( _cell.ErrorCellValue ).String;
            return _cell.StringCellValue;
        }
        return $"{_cell}";
    }

    public bool? GetBoolValue()
    {
        try
        {
            if( _cell.CellType == NPOI.SS.UserModel.CellType.Boolean )
            {
                return _cell.BooleanCellValue;
            }

            return null;
        }
        catch( Exception )
        {
            return null;
        }
    }

    /// <summary>
    /// A numeric or formula cell gives its number, and a string cell is parsed with double.Parse in
    /// the current culture, so "3.5" gives 3.5. Any other type, such as Blank or Boolean, gives 0
    /// rather than null. An exception from NPOI or from the parse returns null.
    /// </summary>
    public double? GetDoubleValue()
    {
        try
        {
            var value = (double)0;
            if( _cell.CellType == NPOI.SS.UserModel.CellType.Numeric || _cell.CellType == NPOI.SS.UserModel.CellType.Formula )
            {
                value = _cell.NumericCellValue;
            }
            else if( _cell.CellType == NPOI.SS.UserModel.CellType.String )
            {
                value = double.Parse( _cell.StringCellValue );
            }

            return value;
        }
        catch( Exception )
        {
            return null;
        }
    }

    /// <summary>
    /// DateCellValue is nullable here, and a null result becomes DateTime.MinValue. If reading it
    /// throws, the cell's string value is parsed instead, and text that does not parse also gives
    /// DateTime.MinValue.
    /// </summary>
    public DateTime GetDateTimeValue()
    {
        try
        {
            return _cell.DateCellValue ?? DateTime.MinValue;
        }
        catch
        {
            if( !DateTime.TryParse( _cell.StringCellValue, out var date ) )
            {
                return DateTime.MinValue;
            }

            return date;
        }
    }
    /// <summary>
    /// Follows the same path as GetDoubleValue but narrows to a byte. Numbers are cast, and text
    /// goes through byte.Parse, so "300" overflows, throws and returns null. Other cell types give
    /// 0.
    /// </summary>
    public byte? GetByteValue()
    {
        try
        {
            byte value = 0;
            if( _cell.CellType == NPOI.SS.UserModel.CellType.Numeric || _cell.CellType == NPOI.SS.UserModel.CellType.Formula )
            {
                value = (byte)_cell.NumericCellValue;
            }
            else if( _cell.CellType == NPOI.SS.UserModel.CellType.String )
            {
                value = byte.Parse( _cell.StringCellValue );
            }

            return value;
        }
        catch( Exception )
        {
            return null;
        }
    }

    public ICell SetValue( bool value )
    {
        _cell.SetCellValue( value );
        return this;
    }

    public ICell SetValue( double value )
    {
        _cell.SetCellValue( value );
        return this;
    }

    public ICell SetValue( string value )
    {
        _cell.SetCellValue( value );
        return this;
    }

    public ICell SetValue( byte value )
    {
        _cell.SetCellValue( value );
        return this;
    }

    public ICell SetValue( DateTime value )
    {
        _cell.SetCellValue( value );
        return this;
    }

    public ICell SetBlank()
    {
        _cell.SetBlank();
        return this;
    }

    /// <summary>
    /// Each call wraps the cell's current NPOI style in a new CellStyle. Setting DataFormat through
    /// that wrapper changes the NPOI style object itself.
    /// </summary>
    public ICellStyle GetStyle()
    {
        return new CellStyle( _cell.CellStyle, Row.Sheet.Spreadsheet );
    }

    /// <summary>
    /// Reads the wrapped NPOI style out of a CellStyle and assigns it to the cell.
    /// </summary>
    public ICell SetStyle( ICellStyle style )
    {
        _cell.CellStyle = ( style as CellStyle )._style;
        return this;
    }
}
