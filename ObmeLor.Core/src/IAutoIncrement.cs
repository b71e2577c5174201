using System;
using System.Linq.Expressions;

namespace ObmeLor.Core;

/// <summary>
/// Describes an entity field that is numbered automatically, and the filter that limits which rows
/// share a counter.
/// </summary>
public interface IAutoIncrement<T, TType>
{
    Expression<Func<T, TType>> AutoIncrementField();
    Filter<T> AutoIncrementFilter();
    /// <summary>
    /// Starting value used when no existing row matches the filter.
    /// </summary>
    int AutoIncrementDefault();
}

/// <summary>
/// An entity numbered by an integer field.
/// </summary>
public interface INumericAutoIncrement<T> : IAutoIncrement<T, int>
{
}
