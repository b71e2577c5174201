/*
 * Edit action: the default is true unless the entity carries the AutoEntity attribute; the generic
 * class binds the action to entity T.
 */
using System;
using System.Reflection;

namespace ObmeLor.Core;

public class CanEdit: IAutoSecurityAction
{
    public string Prefix => "Edit";
        
    public string Postfix => "";

    public AutoSecurityDescriptorActionType Type => AutoSecurityDescriptorActionType.Edit;

    public bool GetValue(Type TEntity)
    {
        return TEntity.GetCustomAttribute<AutoEntity>() == null;
    }
}

public class CanEdit<T> : AutoSecurityDescriptor<CanEdit>
{
    protected override Type TEntity => typeof(T);
}
