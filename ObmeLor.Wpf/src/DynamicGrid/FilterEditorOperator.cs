/*
 * Defines the filter operators, filter-tree node kinds and form modes, plus an editor value-change
 * callback and a duplication hook for grids.
 */
using System.Collections.Generic;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// Members are numbered by position from 0 (IsEqualTo) to 17 (TagsContains), so inserting a
    /// member renumbers every member after it. Not is fixed at 255.
    /// </summary>
    public enum FilterEditorOperator
    {
        IsEqualTo,
        IsNotEqualTo,
        IsGreaterThan,
        IsGreaterThanOrEqualTo,
        IsLessThan,
        IsLessThanOrEqualTo,
        BeginsWith,
        Contains,
        EndsWith,
        InList,
        NotInList,    
        InQuery,
        All,
        None,
        NotInQuery,       
        Regex,
        Resembles,
        
        /// <summary>
        /// Carries the caption "Contains", which is the same wording as the plain Contains member.
        /// </summary>
        [ObmeLor.Core.Caption("Contains")]
        TagsContains,
        Not = 255
    }

    public enum FilterNodeType
    {
        ROOT,
        AND,
        OR,
    }
    
    public enum FormMode
    {
        ReadOnly,
        Filling,
        Preview,
        Editing,
        Designing,
        /// <summary>
        /// These aliases share values with the names they are set to, so Complete equals ReadOnly
        /// (0) and Edit equals Editing (3). Calling ToString on such a value may return either
        /// name.
        /// </summary>
        Complete = ReadOnly, Design = Designing, Edit = Editing, Interact = Filling
    }

    /// <summary>
    /// Returns a dictionary keyed by string in response to one named value change on the form.
    /// </summary>
    public delegate Dictionary<string, object> EditorValueChangedHandler(IDynamicEditorForm sender, string name, object value);


    public interface IDuplicateDynamicGrid
    {
        bool DoDuplicate(CoreRow[] rows);
    }

}
