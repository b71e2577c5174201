/*
 * View action with an empty postfix, giving codes like "CanViewCustomers"; the default is always
 * true.
 */
using System;

namespace ObmeLor.Core;

public class CanView: IAutoSecurityAction
{
    public string Prefix => "View";
    public string Postfix => "";

    public AutoSecurityDescriptorActionType Type => AutoSecurityDescriptorActionType.View;

    public bool GetValue(Type TEntity)
    {
        return true;
    }
}
public class CanView<T> : AutoSecurityDescriptor<CanView>
{
    protected override Type TEntity => typeof(T);
}
