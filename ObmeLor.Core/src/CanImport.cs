/*
 * Import action: the default is true only when the entity lacks the AutoEntity attribute and
 * HasInterface<IImportable>() holds; the generic class binds it to T.
 */
using System;
using System.Reflection;

namespace ObmeLor.Core;

public class CanImport: IAutoSecurityAction
{
    public string Prefix => "Import";
        
    public string Postfix => "";
    
    public AutoSecurityDescriptorActionType Type => AutoSecurityDescriptorActionType.Import;
    
    public bool GetValue(Type TEntity)
    {
        return TEntity.GetCustomAttribute<AutoEntity>() == null && TEntity.HasInterface<IImportable>();
    }
}

public class CanImport<T> : AutoSecurityDescriptor<CanImport>
{
    protected override Type TEntity => typeof(T);
}
