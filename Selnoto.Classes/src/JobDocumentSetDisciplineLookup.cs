/*
 * Defines three lookup-and-link pairs for job document set tags: discipline, type and category.
 * Each lookup subclass only fixes the tag type that the shared base lookup filters on. Each link
 * overrides ID with a combo editor built from the matching lookup, so the dropdown lists only tags
 * of that type.
 */
namespace Selnoto.Classes;

using System;

using ObmeLor.Core;

public class JobDocumentSetDisciplineLookup : JobDocumentSetTagLookup
{
    public JobDocumentSetDisciplineLookup(JobDocumentSet[] items) : base(items)
    {
    }

    /// <summary>
    /// Read by the base DoGenerateLookups, so this lookup lists only tags whose Type is Discipline.
    /// </summary>
    protected override JobDocumentSetTagType Type => JobDocumentSetTagType.Discipline;
}


public class JobDocumentSetDisciplineLink : JobDocumentSetTagLink
{
    
    private Guid _ID;
    /// <summary>
    /// The combo's choices come from JobDocumentSetDisciplineLookup; the Type and Category links
    /// differ only in the lookup they name here.
    /// </summary>
    [ComboLookupEditor(typeof(JobDocumentSetDisciplineLookup))]
    public override Guid ID
    {
        get => GetValue(ref _ID);
        set => SetValue(ref _ID, value);
    }
    
}

public class JobDocumentSetTypeLookup : JobDocumentSetTagLookup
{
    public JobDocumentSetTypeLookup(JobDocumentSet[] items) : base(items)
    {
    }

    protected override JobDocumentSetTagType Type => JobDocumentSetTagType.Type;
}

public class JobDocumentSetTypeLink : JobDocumentSetTagLink
{
    
    private Guid _ID;
    [ComboLookupEditor(typeof(JobDocumentSetTypeLookup))]
    public override Guid ID
    {
        get => GetValue(ref _ID);
        set => SetValue(ref _ID, value);
    }
    
}

public class JobDocumentSetCategoryLookup : JobDocumentSetTagLookup
{
    public JobDocumentSetCategoryLookup(JobDocumentSet[] items) : base(items)
    {
    }

    protected override JobDocumentSetTagType Type => JobDocumentSetTagType.Category;
}

public class JobDocumentSetCategoryLink : JobDocumentSetTagLink
{
    
    private Guid _ID;
    [ComboLookupEditor(typeof(JobDocumentSetCategoryLookup))]
    public override Guid ID
    {
        get => GetValue(ref _ID);
        set => SetValue(ref _ID, value);
    }
    
}
