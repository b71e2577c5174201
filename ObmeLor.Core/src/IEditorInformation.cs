/*
 * Builds optional display text for a set of objects, and null is allowed.
 */
namespace ObmeLor.Core;

public interface IEditorInformation
{
    public string? Display(BaseObject[] items);
}
