/*
 * Two stock location kinds; Transient, being zero, is the default value.
 */
namespace Selnoto.Classes;

public enum StockLocationType
{
    Transient = 0,
    Permanent = 1
}
