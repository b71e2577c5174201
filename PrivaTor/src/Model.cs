/*
 * Base for row-backed models: derived constructors pass a CoreRow up and read fields through Get,
 * and GetColumns overrides name those fields.
 */
using ObmeLor.Core;

using System;
using System.Linq.Expressions;

namespace PrivaTor;

public abstract class Model<TModel, TEntity> : IModel
    where TModel: Model<TModel, TEntity>
    where TEntity : Entity
{
    public abstract Columns<TEntity> GetColumns();

    public Guid ID { get; }

    /// <summary>
    /// Creates a TModel from one null argument, so every Get returns default, just to call
    /// GetColumns; each derived type needs such a one-row constructor.
    /// </summary>
    public static Columns<TEntity> Columns => (Activator.CreateInstance(typeof(TModel), [null!]) as TModel)!.GetColumns();

    public CoreRow? Row { get; }

    protected TType Get<TType>(Expression<Func<TEntity, TType>> property)
    {
        return Row == null ? default! : Row.Get(property);
    }

    public Model(CoreRow? row)
    {
        Row = row;
        // Builds x => x.ID by hand on Entity's ID getter; with no row, ID is Guid.Empty.
        var ParameterX = Expression.Parameter(typeof(TEntity), "x");

        this.ID = this.Get<Guid>(Expression.Lambda<Func<TEntity, Guid>>(
            Expression.Property(ParameterX, typeof(Entity).GetMethod("get_ID")!),
            ParameterX));
    }
}
