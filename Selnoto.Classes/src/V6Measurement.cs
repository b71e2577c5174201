/*
 * Measurement units 0 to 2; uppercase and Millimeters spellings alias them.
 */
namespace Selnoto.Classes;

public enum V6Measurement
{
    Millimetres = 0,
    Metres = 1,
    Inches = 2,
    MILLIMETRES = Millimetres, Millimeters = Millimetres, INCHES = Inches
}
