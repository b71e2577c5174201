using System;

namespace ObmeLor.Core;

public static class PropertyExtensions
{

    public static bool HasAttribute<TAttribute>(this IProperty property) where TAttribute : Attribute =>
        property.GetAttribute<TAttribute>() != null;

    /// <summary>
    /// Returns the outermost ancestor that has an editor, because the recursion checks higher
    /// ancestors before the direct parent. Returns null when there is none.
    /// </summary>
    public static IProperty GetParentWithEditor(this IProperty property)
    {
        if (property.Parent == null)
            return null!;
        IProperty par = property.Parent.GetParentWithEditor();
        if(par != null)
            return par;
        if(property.Parent.HasEditor)
            return property.Parent;
        return null!;
    }

    /// <summary>
    /// Try to find a parent that satisfies a predicate "outside"
    /// of this IProperty - that is, ignore this IProperty, start
    /// with Parent.
    /// 
    /// Returns the last IProperty inside the hierarchy that matches
    /// the predicate - for example, if an employee has a Telephone 
    /// with predicate x => x.Editor == Editors.Kind 
    ///     Employee.Telephone.Area.Kind - return Employee.Telephone
    ///     Employee.Telephone.Kind - return Employee.Telephone
    ///     
    /// A property matches if it matches the Predicate, or if its
    /// parent matches the predicate.
    /// </summary>
    public static IProperty GetOuterParent(this IProperty property, Func<IProperty, bool> predicate)
    {
        if (property.Parent == null)
            return null!;
        // The deepest match is the one returned, since the ancestors are searched before the
        // direct parent is tested.
        IProperty par = property.Parent.GetOuterParent(predicate);
        if(par == null)
        {
            if(!predicate(property.Parent))
                return null!;
            else
                par = property.Parent;
        }
        return par;
    }
    
    /// <summary>
    /// Try to find a parent that satisfies a predicate "outside"
    /// of this IProperty - that is, ignore this IProperty, start
    /// with Parent.
    /// 
    /// Returns the first IProperty inside the hierarchy that matches
    /// the predicate - for example, if an employee has a Telephone 
    /// with predicate x => x.Editor == Editors.Kind 
    ///     Employee.Telephone.Area.Kind - return Employee.Telephone.Area
    ///     Employee.Telephone.Kind - return Employee.Telephone
    /// </summary>
    public static IProperty GetParent(this IProperty property, Func<IProperty, bool> predicate)
    {
        // Walks upward and stops at the nearest parent that matches.
        if (property.Parent == null)
            return null!;
        if (predicate(property.Parent))
            return property.Parent;
        return property.Parent.GetParent(predicate);
    }

    /// <summary>
    /// True when any ancestor, not only the direct parent, has an editor.
    /// </summary>
    public static bool HasParentEditor(this IProperty property) => property.Parent is { } && (property.Parent.HasEditor || property.Parent.HasParentEditor());

    public static bool HasParentEntityLink(this IProperty property) => property.Parent is { } && (property.Parent.IsEntityLink || property.Parent.HasParentEntityLink());

    // Determines whether this property should show its editor or not if
    // it or one of its parents has an Editor or it is not a Foreign Key
    // and one of its parents is an Entity Link.

    // For example, if
    //      Employee.GPS is a GPS property, then if we are iterating through
    //      the properties of employee, GPS.X would not show its editor,
    //      GPS.Longitude and GPS.Latitude would not, but GPS would.
    public static bool ShouldShowEditor(this IProperty property)
    {
        // Top-level properties always show their editor.
        if (property.Parent == null)
            return true;
        if (property.HasParentEditor())
            return false;
        // Under a direct entity link, only the ".ID" key column stays editable, so the linked
        // entity's other columns are hidden.
        if (property.Parent.IsEntityLink && !property.Name.EndsWith(".ID"))
            return false;
        // Anything below a nested entity link is hidden, including its ".ID".
        if (property.Parent.HasParentEntityLink())
            return false;

        return true;
    }

    // Determines whether this property is a Foreign Key pointing to another entity.
    public static bool IsForeignKey(this IProperty property)
    {
        return property.Parent is { IsEntityLink: true } && property.Name.EndsWith(".ID");
    }

}
