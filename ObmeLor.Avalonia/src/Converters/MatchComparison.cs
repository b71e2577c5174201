/*
 * Chooses whether a match test requires equality or inequality.
 */
namespace ObmeLor.Avalonia.Converters;

public enum MatchComparison
{
    EqualTo,
    NotEqualTo
}
