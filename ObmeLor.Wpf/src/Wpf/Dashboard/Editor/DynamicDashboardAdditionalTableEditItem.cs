/*
 * Editable row form of an additional table for the editor grid. The constructor copies key and
 * script in, turning a null script into an empty string, and ToTable reverses this, storing a
 * blank script as null.
 */
using System.Text.Json.Serialization;
using ObmeLor.Core;
using ObmeLor.Wpf.DynamicGrid.Controls;

namespace ObmeLor.Wpf.Dashboard.Editor;

class DynamicDashboardAdditionalTableEditItem : BaseObject, IHasDesktopScript
{
    [EditorSequence(1)]
    public string Name { get; set; } = "";
    
    [EditorSequence(2)]
    [ScriptEditor(SyntaxLanguage.CSharp)]
    public string Script { get; set; } = "";

    public DynamicDashboardAdditionalTableEditItem() {}

    public DynamicDashboardAdditionalTableEditItem(DynamicDashboardAdditionalTable table)
    {
        Name = table.Key;
        Script = table.Script ?? "";
    }
    
    public DynamicDashboardAdditionalTable ToTable()
    {
        return new DynamicDashboardAdditionalTable()
        {
            Key = Name,
            Script = Script.IsNullOrWhiteSpace() ? null : Script
        };
    }
}
