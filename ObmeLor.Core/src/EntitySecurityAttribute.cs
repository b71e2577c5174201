/*
 * Class attribute naming the descriptor types for view, edit and delete; the parameterless
 * constructor leaves all three null.
 */
using System;

namespace ObmeLor.Core;

[AttributeUsage(AttributeTargets.Class)]
public class EntitySecurityAttribute : Attribute
{
    public EntitySecurityAttribute()
    {
    }

    public EntitySecurityAttribute(Type canView, Type canEdit, Type canDelete)
    {
        CanView = canView;
        CanEdit = canEdit;
        CanDelete = canDelete;
    }

    public Type CanView { get; set; }
    public Type CanEdit { get; set; }
    public Type CanDelete { get; set; }
}
