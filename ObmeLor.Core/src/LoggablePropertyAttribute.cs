/*
 * Attribute that carries an optional format string for a property.
 */
namespace ObmeLor.Core;

public class LoggablePropertyAttribute : Attribute
{
    public string? Format { get; set; }
}
