/*
 * Folder editor that starts from a given special folder, which its clone keeps.
 */
using System;

namespace ObmeLor.Core;

public class FolderEditor : BaseEditor
{
    public FolderEditor(Environment.SpecialFolder initialfolder)
    {
        InitialFolder = initialfolder;
    }

    public Environment.SpecialFolder InitialFolder { get; set; }

    protected override BaseEditor DoClone()
    {
        return new FolderEditor(InitialFolder);
    }
}
