/*
 * Configure action for posting: its code uses the postfix "Post Settings", and its default is true
 * for every entity; the generic class binds it to entity T.
 */
using System;

namespace ObmeLor.Core;

public class CanConfigurePost: IAutoSecurityAction
{
    public string Prefix => "Configure";
    public string Postfix => "Post Settings";

    public AutoSecurityDescriptorActionType Type => AutoSecurityDescriptorActionType.ConfigurePost;

    public bool GetValue(Type TEntity)
    {
        return true;
    }
}

public class CanConfigurePost<T> : AutoSecurityDescriptor<CanConfigurePost>
{
    protected override Type TEntity => typeof(T);
}
