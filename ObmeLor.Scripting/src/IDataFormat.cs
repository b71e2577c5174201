/*
 * A data format is identified only by its workbook format index.
 */
namespace ObmeLor.Scripting;

public interface IDataFormat
{
    public short FormatIndex { get; }
}
