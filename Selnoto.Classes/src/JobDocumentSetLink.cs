/*
 * Defines a link to a JobDocumentSet that carries several of the set's fields alongside its ID:
 * job, folder, code, description, discipline, type, category, area and current milestone. Each
 * property reads and writes its value through GetValue and SetValue, keyed by nameof of the
 * property, so renaming a property also changes the key it is stored under. The attributes only
 * shape how each field is edited or shown.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class JobDocumentSetLink : EntityLink<JobDocumentSet>, IJobDocumentSet
{
    /// <summary>
    /// Overrides the base ID so a lookup editor over JobDocumentSet records can be attached to it.
    /// </summary>
    [LookupEditor(typeof(JobDocumentSet))]
    public override Guid ID
    {
        get => GetValue<Guid>(nameof(ID));
        set => SetValue(nameof(ID), value);
    }

    /// <summary>
    /// Job stays on the link but is hidden in the editor.
    /// </summary>
    [Editable(Editable.Hidden)]
    public JobLink Job
    {
        get => GetValue<JobLink>(nameof(Job));
        set => SetValue(nameof(Job), value);
    }

    /// <summary>
    /// Folder is given a NullEditor, unlike the other fields.
    /// </summary>
    [NullEditor]
    public JobDocumentSetFolderLink Folder
    {
        get => GetValue<JobDocumentSetFolderLink>(nameof(Folder));
        set => SetValue(nameof(Folder), value);
    }

    /// <summary>
    /// Code and Description are hidden from editing and ordered first and second by EditorSequence.
    /// </summary>
    [CodeEditor(Editable = Editable.Hidden)]
    [EditorSequence(1)]
    public string Code
    {
        get => GetValue<string>(nameof(Code));
        set => SetValue(nameof(Code), value);
    }

    [TextBoxEditor(Editable = Editable.Hidden)]
    [EditorSequence(2)]
    public string Description
    {
        get => GetValue<string>(nameof(Description));
        set => SetValue(nameof(Description), value);
    }

    public JobDocumentSetDisciplineLink Discipline
    {
        get => GetValue<JobDocumentSetDisciplineLink>(nameof(Discipline));
        set => SetValue(nameof(Discipline), value);
    }

    public JobDocumentSetTypeLink Type
    {
        get => GetValue<JobDocumentSetTypeLink>(nameof(Type));
        set => SetValue(nameof(Type), value);
    }

    public JobDocumentSetCategoryLink Category
    {
        get => GetValue<JobDocumentSetCategoryLink>(nameof(Category));
        set => SetValue(nameof(Category), value);
    }

    /// <summary>
    /// Area is typed as a JobITPLink.
    /// </summary>
    public JobITPLink Area
    {
        get => GetValue<JobITPLink>(nameof(Area));
        set => SetValue(nameof(Area), value);
    }

    public LightJobDocumentSetMileStoneLink CurrentMileStone
    {
        get => GetValue<LightJobDocumentSetMileStoneLink>(nameof(CurrentMileStone));
        set => SetValue(nameof(CurrentMileStone), value);
    }
}
