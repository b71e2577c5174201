/*
 * Document editor for file names that uses an all-files filter unless another filter is given.
 * Viewing and requiring an existing file are both on by default.
 */
using System.Text.Json.Serialization;

namespace ObmeLor.Core;

public class FileNameEditor : BaseDocumentEditor
{
    public bool AllowView { get; set; }
    public bool RequireExisting { get; set; }
    
    public FileNameEditor():this("All Files (*.*)|*.*") { }
    public FileNameEditor(string filter) : base(filter)
    {
        AllowView = true;
        RequireExisting = true;
    }

    protected override BaseEditor DoClone()
    {
        var result = (FileNameEditor)CloneBaseDocumentEditor();
        result.AllowView = AllowView;
        result.RequireExisting = RequireExisting;
        return result;
    }


}
