/*
 * A subquery described by its entity type, a filter and one column.
 */
using System;
using System.Linq.Expressions;

namespace ObmeLor.Core;

public interface ISubQuery
{
    Type GetQueryType();

    IFilter GetFilter();

    IColumn GetColumn();
}
