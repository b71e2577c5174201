/*
 * Produces a lookup CoreTable for a column name, with events named for before and after
 * generation.
 */
namespace ObmeLor.Core;

public interface ILookupGenerator
{
    public event GenerateLookupsHandler OnBeforeGenerateLookups;

    CoreTable AsTable(string colname);

    public event GenerateLookupsHandler OnAfterGenerateLookups;
}
