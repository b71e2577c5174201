/*
 * Holds raw bytes as a filter value; its text form never shows the bytes.
 */
namespace ObmeLor.Core;

public class CustomFilterValue
{
    public byte[]? Data { get; set; }

    public CustomFilterValue(byte[] data)
    {
        Data = data;
    }

    public override string ToString()
    {
        return "<Custom Value>";
    }
}
