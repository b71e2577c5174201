/*
 * Delimited reader fixed to commas; all parsing comes from DelimitedImporter.
 */
namespace ObmeLor.Core;

public class CSVImporter<T> : DelimitedImporter<T>
    where T : Entity, IRemotable, IPersistent, new()
{
    protected override string Delimiter => ",";
}
