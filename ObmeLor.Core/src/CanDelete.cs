/*
 * Delete action for automatic descriptors; its empty postfix makes the code pluralize the entity
 * name, and the generic class binds it to entity T.
 */
using System;
using System.Linq;
using System.Reflection;

namespace ObmeLor.Core;

public class CanDelete: IAutoSecurityAction
{
    public string Prefix => "Delete";
    public string Postfix => "";

    public AutoSecurityDescriptorActionType Type => AutoSecurityDescriptorActionType.Delete;

    public bool GetValue(Type TEntity)
    {
        if (TEntity.GetCustomAttribute<AutoEntity>() != null)
            return false;
        // Apart from AutoEntity types, only entities implementing some constructed IManyToMany<,>
        // default to deletable.
        return TEntity.GetInterfaces().Any(x => x.IsConstructedGenericType && x.GetGenericTypeDefinition() == typeof(IManyToMany<,>));
    }
}

public class CanDelete<T> : AutoSecurityDescriptor<CanDelete>
{
    protected override Type TEntity => typeof(T);
}
