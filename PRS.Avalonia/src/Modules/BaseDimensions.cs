/*
 * Plain container for the five numeric dimension values, which the editor popup hands back when
 * confirmed.
 */
using Selnoto.Classes;

namespace PRS.Avalonia.Modules
{
    public class BaseDimensions: IBaseDimensions
    {
        public double Quantity { get; set; }
        public double Length { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Weight { get; set; }
    }
}
