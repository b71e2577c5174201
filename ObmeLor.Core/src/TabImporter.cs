/*
 * Imports delimited text whose fields are separated by tab characters.
 */
namespace ObmeLor.Core;

public class TabImporter<T>: DelimitedImporter<T>
    where T: Entity, IRemotable, IPersistent, new()
{
    protected override string Delimiter => "\t";
}
