/*
 * Turns a LINQ expression into a text fragment. A top-level Convert node is unwrapped first, so
 * boxing casts do not show in the output. Constants print through their own ToString. Static
 * members are compiled, evaluated and written as a literal. Any other expression is printed with
 * its first dot-separated segment dropped.
 */
using System.Linq;
using System.Linq.Expressions;
using static ObmeLor.Core.CoreUtils;

namespace ObmeLor.Core;

public static class AggregateUtils
{
    /// <summary>
    /// For a lambda, prints the body without an outer Convert, so x =&gt; (object)x.Id gives "x.Id"
    /// and not the Convert(...) wrapper.
    /// </summary>
    private static string RemoveConvert(Expression expression)
    {
        if (expression is LambdaExpression lambda)
        {
            var body = lambda.Body;
            if (body is UnaryExpression unary && body.NodeType == ExpressionType.Convert)
            {
                return unary.Operand.ToString();
            }
            else
            {
                return body.ToString();
            }
        }
        else
        {
            return expression.ToString();
        }
    }

    private static string ProcessConstantExpression(Expression expression)
    {
        return expression.ToString();
    }

    public static string ProcessExpression(Expression expr)
    {
        if (expr.NodeType == ExpressionType.Convert)
        {
            // Only one outer Convert is stripped; a lambda arrives here unchanged and its own
            // Convert is handled by RemoveConvert.
            expr = ((UnaryExpression)expr).Operand;
        }
        if (expr is ConstantExpression)
        {
            return ProcessConstantExpression((ConstantExpression)expr);
        }
        else if (expr is MemberExpression && ((MemberExpression)expr).Expression == null) // If the member expression is static, evaluate it
        {
            // Compiling and invoking runs the static getter every call, so the printed value is
            // whatever the member holds at that moment.
            var constant = Expression.Lambda(expr).Compile().DynamicInvoke();
            // A value that IsDefault reports as the type's default is written as NULL. Otherwise a
            // string gets double quotes, so a static holding abc prints as "abc" with quotes.
            if (!expr.Type.IsDefault(constant))
            {
                if (expr.Type == typeof(string))
                {
                    return string.Format("\"{0}\"", constant);
                }
                else
                {
                    return constant.ToString();
                }
            }
            else
            {
                return "NULL";
            }
        }
        else
        {
            // Drops the first segment, normally the lambda parameter, so x => x.Order.Total
            // becomes "Order.Total"; a body with no dot yields an empty string.
            return string.Join(".", RemoveConvert(expr).Split('.').Skip(1));
        }


    }


}
