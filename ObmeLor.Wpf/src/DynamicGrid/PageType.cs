/*
 * Lists page kinds, where one name doubles another.
 */
namespace ObmeLor.DynamicGrid;

public enum PageType
{
    Editor,
    Other,
    /// <summary>
    /// Same value as Editor, so the two compare equal.
    /// </summary>
    Fields = Editor
}
