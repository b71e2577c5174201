/*
 * Chooses whether any one or all of the compared items must match.
 */
namespace ObmeLor.Avalonia.Converters;

public enum MatchType
{
    Any,
    All
}
