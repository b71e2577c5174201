/*
 * Code editor whose clone carries over only the set of valid characters.
 */
namespace ObmeLor.Core;

public class UniqueCodeEditor : BaseCodeEditor
{
    protected override BaseEditor DoClone() => new UniqueCodeEditor
    {
        ValidChars = ValidChars
    };
}
