/*
 * Paper sizes numbered 0 to 7; Other aliases Custom, so both equal 6.
 */
namespace Selnoto.Classes
{
    public enum PaperSize
    {
        A0 = 0,
        A1 = 1,
        A2 = 2,
        A3 = 3,
        A4 = 4,
        A5 = 5,
        Custom = 6,
        NotSet = 7,
        Other = Custom
    }
}
