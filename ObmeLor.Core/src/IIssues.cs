/*
 * An object carrying optional issue text.
 */
namespace ObmeLor.Core;

public interface IIssues
{
    string? Issues { get; set; }
}
