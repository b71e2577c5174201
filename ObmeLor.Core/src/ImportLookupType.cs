/*
 * Lookup modes; ByCode and ByID are aliases of Restrict, not separate values.
 */
namespace ObmeLor.Core;

public enum ImportLookupType
{
    None,
    Restrict,
    Create,
    ByCode = Restrict, ByID = Restrict
}
