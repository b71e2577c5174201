/*
 * Adapts NPOI workbooks, styles, fonts and format indexes to the library's interfaces. Spreadsheet
 * holds the NPOI workbook plus a format table created once from it, and it hands out Sheet,
 * CellStyle and DataFormat wrappers. CellStyle and Font keep a reference back to that Spreadsheet,
 * because fonts and HSSF palette colours are resolved through the workbook. Colours from both XLS
 * (HSSF) and XLSX (XSSF) objects become System.Drawing.Color through the static helpers on
 * CellStyle, which Font also calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Font = System.Drawing.Font;
using IFont = ObmeLor.Scripting.IFont;

namespace ObmeLor.Scripting;

public class DataFormat : IDataFormat
{
    public short FormatIndex { get; }

    public DataFormat( short format )
    {
        FormatIndex = format;
    }
}

/// <summary>
/// Each property reads or writes the wrapped NPOI font directly.
/// </summary>
public class Font : IFont
{
    public Spreadsheet Spreadsheet { get; set; }
    internal NPOI.SS.UserModel.IFont _font { get; }

    public bool Bold
    {
        get => _font.IsBold;
        set
        {
            _font.IsBold = value;
        }
    }

    public bool Italic
    {
        get => _font.IsItalic;
        set => _font.IsItalic = value;
    }

    /// <summary>
    /// NPOI underline kinds outside the five listed read as None, and any unlisted UnderlineType
    /// value is written as None.
    /// </summary>
    public UnderlineType Underline
    {
        get => _font.Underline switch
            {
                NPOI.SS.UserModel.FontUnderlineType.None => UnderlineType.None,
                NPOI.SS.UserModel.FontUnderlineType.Single => UnderlineType.Single,
                NPOI.SS.UserModel.FontUnderlineType.Double => UnderlineType.Double,
                NPOI.SS.UserModel.FontUnderlineType.SingleAccounting => UnderlineType.SingleAccounting,
                NPOI.SS.UserModel.FontUnderlineType.DoubleAccounting => UnderlineType.DoubleAccounting,
                _ => UnderlineType.None
            };
        set => _font.Underline = value switch
            {
                UnderlineType.None => NPOI.SS.UserModel.FontUnderlineType.None,
                UnderlineType.Single => NPOI.SS.UserModel.FontUnderlineType.Single,
                UnderlineType.Double => NPOI.SS.UserModel.FontUnderlineType.Double,
                UnderlineType.SingleAccounting => NPOI.SS.UserModel.FontUnderlineType.SingleAccounting,
                UnderlineType.DoubleAccounting => NPOI.SS.UserModel.FontUnderlineType.DoubleAccounting,
                _ => NPOI.SS.UserModel.FontUnderlineType.None
            };
    }

    /// <summary>
    /// XSSF fonts report their own colour, which may be RGB or indexed. HSSF fonts resolve their
    /// index through the workbook palette when the Spreadsheet holds an HSSFWorkbook. Otherwise
    /// they fall back to the default index table, as does any other font type.
    /// </summary>
    public System.Drawing.Color Colour
    {
        get
        {
            if( _font is NPOI.XSSF.UserModel.XSSFFont xssfFont )
            {
                return CellStyle.ConvertColour( xssfFont.GetXSSFColor() );
            }
            else if( _font is NPOI.HSSF.UserModel.HSSFFont hssfFont )
            {
                if( Spreadsheet.Workbook is HSSFWorkbook workbook )
                {
                    return CellStyle.ConvertColour( hssfFont.GetHSSFColor( workbook ) );
                }
                else
                {
                    return CellStyle.ColourFromIndex( _font.Color );
                }
            }
            else
            {
                return CellStyle.ColourFromIndex( _font.Color );
            }
        }
    }

    public double FontSize
    {
        get => _font.FontHeightInPoints;
        set => _font.FontHeightInPoints = value;
    }

    public Font( NPOI.SS.UserModel.IFont font, Spreadsheet spreadsheet )
    {
        _font = font;
        Spreadsheet = spreadsheet;
    }
}

/// <summary>
/// The getters map NPOI style values to the library's types, and DataFormat is the only property
/// that can be written through this wrapper.
/// </summary>
public class CellStyle : ICellStyle
{
    internal NPOI.SS.UserModel.ICellStyle _style { get; }

    /// <summary>
    /// The setter stores only the format index, for example one returned by
    /// Spreadsheet.GetDataFormat("0.00").
    /// </summary>
    public IDataFormat DataFormat
    {
        get => new DataFormat( _style.DataFormat );
        set
        {
            _style.DataFormat = value.FormatIndex;
        }
    }

    ISpreadsheet ICellStyle.Spreadsheet => Spreadsheet;

    public Spreadsheet Spreadsheet { get; }

    /// <summary>
    /// A solid fill is painted in the fill foreground colour, so that colour serves as the cell's
    /// background.
    /// </summary>
    public System.Drawing.Color Background
    {
        get => ConvertColour( _style.FillForegroundColorColor );
    }

    /// <summary>
    /// The font colour is looked up by index in the default table only. Font.Colour, by contrast,
    /// also reads XSSF colours and the HSSF workbook palette.
    /// </summary>
    public System.Drawing.Color Foreground
    {
        get => ColourFromIndex( _style.GetFont( Spreadsheet.Workbook ).Color ); 
    }

    public IFont Font
    {
        get => new Font( _style.GetFont( Spreadsheet.Workbook ), Spreadsheet );
    }

    /// <summary>
    /// Top maps to Start and Bottom to End, while any other NPOI value, including Center, reads as
    /// Middle.
    /// </summary>
    public CellAlignment VerticalAlignment
    {
        get => _style.VerticalAlignment switch
        {
            NPOI.SS.UserModel.VerticalAlignment.Top => CellAlignment.Start,
            NPOI.SS.UserModel.VerticalAlignment.Bottom => CellAlignment.End,
            NPOI.SS.UserModel.VerticalAlignment.Justify => CellAlignment.Justify,
            _ => CellAlignment.Middle
        };
    }

    /// <summary>
    /// Center maps to Middle and Right to End, while any other NPOI value, such as General or Left,
    /// reads as Start.
    /// </summary>
    public CellAlignment HorizontalAlignment
    {
        get => _style.Alignment switch
        {
            NPOI.SS.UserModel.HorizontalAlignment.Center => CellAlignment.Middle,
            NPOI.SS.UserModel.HorizontalAlignment.Right => CellAlignment.End,
            NPOI.SS.UserModel.HorizontalAlignment.Justify => CellAlignment.Justify,
            _ => CellAlignment.Start
        };
    }

    public bool WrapText
    {
        get => _style.WrapText;
    }

    public CellStyle( NPOI.SS.UserModel.ICellStyle style, Spreadsheet spreadsheet )
    {
        _style = style;
        Spreadsheet = spreadsheet;
    }

    /// <summary>
    /// Looks the index up in NPOI's built-in HSSF colour table and returns the colour fully opaque.
    /// An index the table does not contain gives Color.Empty.
    /// </summary>
    public static System.Drawing.Color ColourFromIndex( short index )
    {
        NPOI.HSSF.Util.HSSFColor color = null;
        var colourIndex = (int)index;
        var colourMap = NPOI.HSSF.Util.HSSFColor.GetIndexHash();
        if( colourMap.ContainsKey( colourIndex ) )
        {
            color = colourMap[colourIndex];
        }
        if( color is not null )
        {
            var rgb = new byte[3];
            rgb[0] = color.GetTriplet()[0];
            rgb[1] = color.GetTriplet()[1];
            rgb[2] = color.GetTriplet()[2];
            return System.Drawing.Color.FromArgb( 255, rgb[0], rgb[1], rgb[2] );
        }
        else
        {
            return System.Drawing.Color.Empty;
        }
    }

    /// <summary>
    /// A null colour gives Color.Empty. An indexed extended colour goes through the index table,
    /// while other extended colours and HSSF colours supply RGB bytes directly, always with alpha
    /// 255.
    /// </summary>
    public static System.Drawing.Color ConvertColour( NPOI.SS.UserModel.IColor colour )
    {
        if( colour is null )
        {
            return System.Drawing.Color.Empty;
        }
        if( colour is NPOI.SS.UserModel.ExtendedColor extendedColor )
        {
            if( extendedColor.IsIndexed )
            {
                return ColourFromIndex( extendedColor.Index );
            }
            else
            {
                // RGBWithTint applies the colour's tint to its base RGB, so a tinted colour comes
                // out lighter or darker than its base.
                var rgb = extendedColor.RGBWithTint;
                return System.Drawing.Color.FromArgb( 255, rgb[0], rgb[1], rgb[2] );
            }
        }
        else if( colour is NPOI.HSSF.Util.HSSFColor hssfColor )
        {
            var rgb = hssfColor.RGB;
            return System.Drawing.Color.FromArgb( 255, rgb[0], rgb[1], rgb[2] );
        }
        else
        {
            // An unrecognised colour class is logged as a warning rather than thrown, and the
            // caller gets Color.Empty.
            ObmeLor.Core.Logger.Send( ObmeLor.Core.LogType.Warning, "", $"Unknown NPOI Colour class {colour.GetType()}" );
            return System.Drawing.Color.Empty;
        }
    }
}

/// <summary>
/// Owns the NPOI workbook. Every sheet and style wrapper it creates points back to this instance.
/// </summary>
public class Spreadsheet : ISpreadsheet
{
    public NPOI.SS.UserModel.IWorkbook Workbook;

    /// <summary>
    /// Created once per workbook in the constructor and then reused by GetDataFormat.
    /// </summary>
    private NPOI.SS.UserModel.IDataFormat DataFormat;

    private Spreadsheet( NPOI.SS.UserModel.IWorkbook workbook )
    {
        Workbook = workbook;
        DataFormat = Workbook.CreateDataFormat();
    }

    /// <summary>
    /// WorkbookFactory picks HSSF or XSSF from the file's content.
    /// </summary>
    public Spreadsheet( string fileName ) : this( WorkbookFactory.Create( fileName ) )
    {
    }

    public Spreadsheet( Stream file ) : this( WorkbookFactory.Create( file ) )
    {
    }

    /// <summary>
    /// Starts an empty workbook in the XSSF (XLSX) format.
    /// </summary>
    public Spreadsheet() : this( new XSSFWorkbook() )
    {
    }

    public ISheet GetSheet( int index )
    {
        return new Sheet( Workbook.GetSheetAt( index ), this );
    }

    public ISheet GetSheet( string name )
    {
        return new Sheet( Workbook.GetSheet( name ), this );
    }

    public IEnumerator<ISheet> SheetEnumerator()
    {
        return new SheetEnumerator( Workbook.GetEnumerator(), this );
    }

    /// <summary>
    /// The loop is lazy and re-reads NumberOfSheets on each step, wrapping the sheet at each index
    /// in a new Sheet.
    /// </summary>
    public IEnumerable<ISheet> Sheets()
    {
        for( int i = 0; i < Workbook.NumberOfSheets; i++ )
        {
            yield return GetSheet( i );
        }
    }

    /// <summary>
    /// Passing false as NPOI's leaveOpen flag means the stream is closed after writing.
    /// </summary>
    public void Write( FileStream file )
    {
        Workbook.Write( file, false );
    }

    /// <summary>
    /// The default FileMode.Create replaces any existing file, and the stream is disposed once
    /// writing ends.
    /// </summary>
    public void Write( string filename, FileMode mode = FileMode.Create )
    {
        using( var file = new FileStream( filename, mode ) )
        {
            Workbook.Write( file, false );
        }
    }


    public ISheet NewSheet( string name )
    {
        return new Sheet( Workbook.CreateSheet( name ), this );
    }

    public ISheet NewSheet()
    {
        return new Sheet( Workbook.CreateSheet(), this );
    }

    public ICellStyle NewStyle()
    {
        var style = Workbook.CreateCellStyle();
        style.GetDataFormatString();
        return new CellStyle( style, this );
    }

    /// <summary>
    /// NPOI's GetFormat returns the index of a format string the workbook already knows and
    /// registers a new string otherwise, so asking twice for "0.00" gives the same index.
    /// </summary>
    public IDataFormat GetDataFormat( string format )
    {
        return new DataFormat( DataFormat.GetFormat( format ) );
    }
}
