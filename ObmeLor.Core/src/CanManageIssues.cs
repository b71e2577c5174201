/*
 * Manage action with postfix "Issue", so the code reads like "CanManageCustomerIssues"; the
 * default is true unless the entity is an AutoEntity.
 */
using System;
using System.Reflection;

namespace ObmeLor.Core;

public class CanManageIssues: IAutoSecurityAction
{
    public string Prefix => "Manage";
    public string Postfix => "Issue";

    public AutoSecurityDescriptorActionType Type => AutoSecurityDescriptorActionType.ManageIssues;

    public bool GetValue(Type TEntity)
    {
        return TEntity.GetCustomAttribute<AutoEntity>() == null;
    }
}

public class CanManageIssues<T> : AutoSecurityDescriptor<CanManageIssues>
{
    protected override Type TEntity => typeof(T);
}
