/*
 * Enumerates factory side panel states; Pack and Stock both equal Packs.
 */
namespace Selnoto.Classes
{
    public enum FactorySidePanel
    {
        None, Racks, Packs,
        Closed = None, Rack = Racks, Pack = Packs, Stock = Packs
    }
}
