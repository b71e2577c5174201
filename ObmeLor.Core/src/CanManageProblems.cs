/*
 * Manage action with postfix "Problem", so the code reads like "CanManageCustomerProblems"; the
 * default is true unless the entity carries AutoEntity.
 */
using System;
using System.Reflection;

namespace ObmeLor.Core;

public class CanManageProblems: IAutoSecurityAction
{
    public string Prefix => "Manage";
    public string Postfix => "Problem";

    public AutoSecurityDescriptorActionType Type => AutoSecurityDescriptorActionType.ManageProblems;

    public bool GetValue(Type TEntity)
    {
        return TEntity.GetCustomAttribute<AutoEntity>() == null;
    }
}

public class CanManageProblems<T> : AutoSecurityDescriptor<CanManageProblems>
{
    protected override Type TEntity => typeof(T);
}
