/*
 * Maps shell property names to entity property paths and to stable indexes, which Shell uses to
 * read rows and to forward change notices. The map is a static dictionary, so it is shared by
 * every ShellColumns of the same TParent and TEntity, and remapping a name keeps its original
 * index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace ObmeLor.Avalonia;

public class ShellColumn<TEntity> where TEntity : Entity
{
    public int Index { get; }
    
    public Expression<Func<TEntity, object?>> Expression { get; }
    
    public string? ColumnName { get; } 

    public ShellColumn(int index, Expression<Func<TEntity, object?>> expression)
    {
        Index = index;
        Expression = expression;
        ColumnName = expression.GetFullPropertyName(".");
    }
}

public class ShellColumns<TParent, TEntity> : IShellColumns<TEntity> where TEntity : Entity
{
    private static readonly Dictionary<string, ShellColumn<TEntity>> _columns = new Dictionary<string, ShellColumn<TEntity>>();

    public int IndexOf(string name)
    {
        return _columns[name].Index;
    }
    
    public string? this[string name] => _columns[name].ColumnName;

    public ShellColumns<TParent, TEntity> Map(string property, Expression<Func<TEntity, object?>> expression)
    {
        // A new name takes the next index, e.g. the third distinct name gets 2. An existing name
        // keeps its index but takes the new expression.
        var index = _columns.Keys.Count;
        if (_columns.TryGetValue(property, out var value))
        {
            index = value.Index;
        }

        _columns[property] = new(index, expression);

        return this;
    }

    /// <summary>
    /// The same, naming the shell property by a lambda that reads it, e.g. () => JobNumber.
    /// </summary>
    public ShellColumns<TParent, TEntity> Map<T>(Expression<Func<T>> property, Expression<Func<TEntity, object?>> expression)
        => Map(((MemberExpression)property.Body).Member.Name, expression);

    /// <summary>
    /// Linear search over the map; returns the first shell name, in enumeration order, whose entity
    /// path matches, or null.
    /// </summary>
    public string? FindShellProperty(string entityProperty)
    {
        foreach (var (key, value) in _columns)
        {
            if (value.ColumnName == entityProperty)
            {
                return key;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds a fresh column set on each read from all mapped entity paths, plus the columns
    /// selected by IncludeID.
    /// </summary>
    public ObmeLor.Core.Columns<TEntity>? Columns => new ObmeLor.Core.Columns<TEntity>(ColumnTypeFlags.None)
        .Add(_columns.Values.Select(x => x.ColumnName))
        .Add(new Columns<TEntity>(ColumnTypeFlags.IncludeID));
    public int Count => _columns.Count;
}
