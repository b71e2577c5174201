/*
 * Editor with no settings beyond the base, so cloning creates a bare instance.
 */
using System.Text.Json.Serialization;

namespace ObmeLor.Core;

public class PINEditor : BaseEditor
{
    protected override BaseEditor DoClone()
    {
        return new PINEditor();
    }
}
