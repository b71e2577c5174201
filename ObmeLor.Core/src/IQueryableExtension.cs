/*
 * Builds ordering lambdas from a bare member expression so that a query can be sorted by a
 * property chosen at run time. ToLambda rebinds the expression to a fresh parameter of type T.
 * SortBy and SortByDescending then hand that lambda to OrderBy or OrderByDescending.
 */
using System.Linq.Expressions;
namespace ObmeLor.Core;

class ParameterReplacer : ExpressionVisitor
{
    readonly ParameterExpression _parameter;

    internal ParameterReplacer(ParameterExpression parameter)
    {
        _parameter = parameter;
    }

    protected override Expression VisitParameter(ParameterExpression node)
    {
        // Every parameter in the tree, whatever its name or type, is swapped for the stored one,
        // so the body refers only to the new lambda's parameter.
        return base.VisitParameter(_parameter);
    }
}

public static class IQueryableExtensions
{
    public static IOrderedQueryable<T> SortBy<T>(this IQueryable<T> source, Expression property)
    {
        return source.OrderBy(ToLambda<T>(property));
    }

    public static IOrderedQueryable<T> SortByDescending<T>(this IQueryable<T> source, Expression property)
    {
        return source.OrderByDescending(ToLambda<T>(property));
    }

    public static Expression<Func<T, object?>> ToLambda<T>(this Expression property)
    {
        var parameter = Expression.Parameter(typeof(T));
        // Boxing lets value-type members fit Func<T, object?>; for example, x.Amount of type
        // decimal becomes p => (object)p.Amount.
        var propertyAsObject = Expression.Convert(property, typeof(object));
        return Expression.Lambda<Func<T, object?>>(
            new ParameterReplacer(parameter).Visit(propertyAsObject), 
            parameter);
    }

}
