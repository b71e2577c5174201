/*
 * Holds a list of editor pages that can be built from any sequence and looked up by page type.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace ObmeLor.DynamicGrid;

public class DynamicEditorPages : List<IDynamicEditorPage>
{
    public DynamicEditorPages() : base()
    {
    
    }

    public DynamicEditorPages(IEnumerable<IDynamicEditorPage> pages) : this()
    {
        foreach (var page in pages)
        {
            Add(page);
        }
    }

    /// <summary>
    /// Returns the first page of type T in list order, or false with a default page when none
    /// matches.
    /// </summary>
    public bool TryGetPage<T>([NotNullWhen(true)] out T page) where T : IDynamicEditorPage
    {
        page = this.OfType<T>().FirstOrDefault();
        return page != null;
    }
    
    

}
