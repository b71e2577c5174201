/*
 * Three locality levels, numbered 0 to 2 in order: country, state, locality.
 */
namespace ObmeLor.Core;

public enum LocalityType
{
    Country,
    State,
    Locality
}
