/*
 * Concrete code editor whose clone keeps only its set of valid characters.
 */
namespace ObmeLor.Core;

public class CodeEditor : BaseCodeEditor
{
    protected override BaseEditor DoClone()
    {
        return new CodeEditor(){ ValidChars = ValidChars };
    }
}
