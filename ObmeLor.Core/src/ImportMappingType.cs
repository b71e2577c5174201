/*
 * Mapping direction, import or export; Default is an alias of Import.
 */
namespace ObmeLor.Core;

public enum ImportMappingType
{
    Import,
    Export,
    Default = Import
}
