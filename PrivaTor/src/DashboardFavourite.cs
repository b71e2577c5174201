/*
 * Named dashboard layout that can be marked global; the editor shows Name then IsGlobal and hides
 * Layout.
 */
using ObmeLor.Core;

namespace PrivaTor;

public class DashboardFavourite : BaseObject
{
    [TextBoxEditor]
    [EditorSequence(1)]
    public string Name { get; set; }
    
    [CheckBoxEditor]
    [EditorSequence(2)]
    public bool IsGlobal { get; set; }
    
    [NullEditor]
    public string Layout { get; set; }
}
