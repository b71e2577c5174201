/*
 * Post action with an empty postfix, giving codes like "CanPostCustomers"; the default is true for
 * every entity type.
 */
using System;

namespace ObmeLor.Core;

public class CanPost: IAutoSecurityAction
{
    public string Prefix => "Post";
    public string Postfix => "";

    public AutoSecurityDescriptorActionType Type => AutoSecurityDescriptorActionType.Post;

    public bool GetValue(Type TEntity)
    {
        return true;
    }
}

public class CanPost<T> : AutoSecurityDescriptor<CanPost>
{
    protected override Type TEntity => typeof(T);
}
