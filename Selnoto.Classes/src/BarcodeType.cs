/*
 * Enumerates barcode types; Unspecified is zero, the default for an unset field.
 */
namespace Selnoto.Classes
{
    public enum BarcodeType
    {
        Unspecified,
        None,
        Individual,
        Grouped
    }
}
