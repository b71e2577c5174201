/*
 * Reads comma-separated text from a stream using the shared delimited-file parsing.
 */
namespace ObmeLor.Scripting;

using System.IO;

public class CSVFileReader: DelimitedFileReader
{
    public CSVFileReader(Stream stream) : base(stream, ",")
    {
    }
}
