/*
 * Merge action with an empty postfix, so the entity name is pluralized; the default is true unless
 * the entity carries AutoEntity.
 */
using System;
using System.Reflection;

namespace ObmeLor.Core;

public class CanMerge: IAutoSecurityAction
{
    public string Prefix => "Merge";
    public string Postfix => "";

    public AutoSecurityDescriptorActionType Type => AutoSecurityDescriptorActionType.Merge;

    public bool GetValue(Type TEntity)
    {
        return TEntity.GetCustomAttribute<AutoEntity>() == null;
    }
}

public class CanMerge<T> : AutoSecurityDescriptor<CanMerge>
{
    protected override Type TEntity => typeof(T);
}
