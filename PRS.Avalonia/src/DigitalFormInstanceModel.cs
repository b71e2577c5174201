/*
 * Gives repositories of digital form instances a shared base filter. Any subclass loads only the
 * instances whose cancellation date is unset.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public abstract class DigitalFormInstanceModel<TModel, TShell, TEntity> : CoreRepository<TModel, TShell, TEntity>
    where TModel : CoreRepository<TModel, TShell, TEntity>
    where TShell : Shell<TModel, TEntity>, new()
    where TEntity : Entity, IRemotable, IPersistent, IDigitalFormInstance, new()
{
    protected DigitalFormInstanceModel(IModelHost host, Func<Filter<TEntity>> filter, Func<string>? filename = null) 
        : base(host, filter, filename)
    {
    }
    
    /// <summary>
    /// Keeps only rows whose FormCancelled equals DateTime.MinValue; rows with any other
    /// FormCancelled value are left out.
    /// </summary>
    protected override Filter<TEntity> BaseFilter()
    {
        return Filter<TEntity>.Where(x => x.FormCancelled).IsEqualTo(DateTime.MinValue);
    }
}
