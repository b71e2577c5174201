/*
 * Binds the Timberline posting engine to stock movements and their settings.
 */
using ObmeLor.Poster.Timberline;

namespace PRS.Shared
{
    public class StockMovementTimberlinePosterEngine<T> : TimberlinePosterEngine<Selnoto.Classes.StockMovement, StockMovementTimberlineSettings>
    {
    }
}
