/*
 * Export action: the default is false for every entity, so export must be granted explicitly; the
 * generic class binds it to T.
 */
using System;

namespace ObmeLor.Core;

public class CanExport: IAutoSecurityAction
{
    public string Prefix => "Export";
    public string Postfix => "";

    public AutoSecurityDescriptorActionType Type => AutoSecurityDescriptorActionType.Export;

    public bool GetValue(Type TEntity)
    {
        return false;
    }
}

public class CanExport<T> : AutoSecurityDescriptor<CanExport>
{
    protected override Type TEntity => typeof(T);
}
