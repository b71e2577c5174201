/*
 * Editor holding the Type of its JSON content, which its clone keeps.
 */
namespace ObmeLor.Core;

public class JsonEditor : BaseEditor
{
    public JsonEditor(Type type)
    {
        Type = type;
    }

    public Type Type { get; set; }

    protected override BaseEditor DoClone()
    {
        return new JsonEditor(Type);
    }
}
