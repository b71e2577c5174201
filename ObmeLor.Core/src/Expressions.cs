/*
 * Builds compiled delegates from expression trees that read or write a member reached by a dotted
 * path such as "Address.City". The target is either a generic type known at compile time or an
 * object whose type is only given at run time. Getters go through MakeGetter, which chains
 * PropertyOrField nodes and can route each step through NullPropagatingPropertyOrField. Setters
 * use IsWriteable to choose between an assignment and a no-op body, and the keyed variants end the
 * path with a string indexer returning object. Most builders log failures through Logger and
 * return null, but Setter<T>(string) lets them throw.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using ObmeLor.Clients;
using ObmeLor.Configuration;

namespace ObmeLor.Core;

public static class Expressions
{

    /// <summary>
    ///   Check the type of expression and give back a new expression that does the same thing, but propagates nulls
    /// </summary>
    public static Expression NullPropagatingPropertyOrField(Expression expression, string propName)
    {
        // A value-type expression cannot be null, so a plain member access is returned. Otherwise
        // the object is evaluated once into a block variable and reused, so the expression is not
        // run twice, and the member is read only when that variable is non-null.
        if (expression.Type.IsValueType)
        {
            return Expression.PropertyOrField(expression, propName);
        }
        var par                                  = Expression.Parameter(expression.Type);
        MemberExpression retVal                  = Expression.PropertyOrField(par, propName);
        // On null the block yields the default of the member type, such as 0 for an int member or
        // null for a string, so "Customer.Name" on a null Customer gives null instead of throwing.
        BlockExpression  safePropertyOrFieldExpr = Expression.Block(new[] { par }, Expression.Assign(par, expression), Expression.Condition(Expression.Equal(par, Expression.Constant(null)), Expression.Default(retVal.Type), retVal));
        return safePropertyOrFieldExpr;
    }

    /// <summary>
    /// Compiles a delegate that casts the T argument to objectType when the two differ, walks the
    /// dotted propname and converts the result to TProp. An empty propname returns the cast
    /// argument itself. An unknown member or an impossible conversion is logged and gives null.
    /// </summary>
    private static Func<T, TProp> MakeGetter<T, TProp>(Type objectType, string propname, bool propagateNulls = false)
    {
        try
        {
            var        par = Expression.Parameter(typeof(T), "o");
            Expression obj = typeof(T) == objectType ? par : Expression.ConvertChecked(par, objectType);

            Expression prop = obj;
            if (propname != "")
            {
                // Each segment is resolved on the type of the previous node, so in "A.B" the
                // member B is looked up on the type of A. With propagateNulls, every step gets its
                // own null check.
                var parts = propname.Split('.');
                foreach (string part in parts)
                {
                    prop = propagateNulls ? NullPropagatingPropertyOrField(prop, part) : Expression.PropertyOrField(prop, part);
                }
            }

            if (typeof(TProp) != prop.Type)
            {
                // For example, an int member read as TProp object is boxed here. A conversion that
                // cannot exist throws while the tree is built, which lands in the catch below.
                prop = Expression.Convert(prop, typeof(TProp));
            }

            Expression<Func<T, TProp>> lambda = Expression.Lambda<Func<T, TProp>>(prop, par);
            return lambda.Compile();
        }
        catch (Exception ex)
        {
            Logger.Send(LogType.Error, "", $"*** Unknown Error: {ex.Message}\n{ex.StackTrace}");
            return null;
        }
    }

    public static Func<T, TValue> Getter<T, TValue>(Expression<Func<T, TValue>> expression, bool propagateNulls = false)
    {
        // Without null propagation the caller's lambda is compiled as it is. With it, the lambda
        // is rebuilt from the string returned by GetFullPropertyName, which MakeGetter splits on
        // '.'.
        if (!propagateNulls)
        {
            return expression.Compile();
        }
        else
        {
            return MakeGetter<T, TValue>(typeof(T), expression.GetFullPropertyName(), true);
        }
    }

    public static Func<T, object> Getter<T>(string propname, bool propagateNulls = false)
    {
        return MakeGetter<T, object>(typeof(T), propname, propagateNulls);
    }

    /// <summary>
    /// T is object here, so the object argument is cast to objectType inside the delegate. Passing
    /// an instance of another type throws InvalidCastException when the delegate is called.
    /// </summary>
    public static Func<object, object> Getter(Type objectType, string propname, bool propagateNulls = false)
    {
        return MakeGetter<object, object>(objectType, propname, propagateNulls);
    }

    public static Func<T, object> Getter<T>(string propname, string key)
    {
        Func<T, object> getter = null;
        try
        {
            var        par  = Expression.Parameter(typeof(T), "o");
            Expression prop = par;
            foreach (var part in propname.Split('.'))
            {
                prop = Expression.PropertyOrField(prop, part);
            }

            Expression indexexp = Expression.Constant(key, typeof(string));
            // The indexer must be a default member of the path's final type that returns object
            // and takes exactly one string. Single throws when there is none or more than one, the
            // catch turns that into a null result, and key "Colour" compiles to o.Path["Colour"].
            var indexer = prop.Type.GetDefaultMembers().OfType<PropertyInfo>().Where(p => p.PropertyType == typeof(object)).Select(p => new { p = p, pars = p.GetIndexParameters() }).Where(a => a.pars.Length == 1 && a.pars[0].ParameterType == typeof(string)).Select(a => a.p).Single();
            Expression<Func<T, object>> lambda = Expression.Lambda<Func<T, object>>(Expression.Property(prop, indexer, indexexp), par);
            getter = lambda.Compile();
        }
        catch (Exception ex)
        {
            Logger.Send(LogType.Error, "", $"*** Unknown Error: {ex.Message}\n{ex.StackTrace}");
        }

        return getter;
    }

    public static Func<object, object> Getter(Type objectType, string propname, string key)
    {
        Func<object, object> getter = null;
        try
        {
            var        par  = Expression.Parameter(typeof(object), "o");
            // Same as the generic keyed getter, except the object argument is first cast to
            // objectType.
            Expression prop = Expression.ConvertChecked(par, objectType);
            foreach (var part in propname.Split('.'))
            {
                prop = Expression.PropertyOrField(prop, part);
            }

            Expression indexexp = Expression.Constant(key, typeof(string));
            var indexer = prop.Type.GetDefaultMembers().OfType<PropertyInfo>().Where(p => p.PropertyType == typeof(object)).Select(p => new { p = p, pars = p.GetIndexParameters() }).Where(a => a.pars.Length == 1 && a.pars[0].ParameterType == typeof(string)).Select(a => a.p).Single();
            Expression<Func<object, object>> lambda = Expression.Lambda<Func<object, object>>(Expression.Property(prop, indexer, indexexp), par);
            getter = lambda.Compile();
        }
        catch (Exception ex)
        {
            Logger.Send(LogType.Error, "", $"*** Unknown Error: {ex.Message}\n{ex.StackTrace}");
        }

        return getter;
    }

    public static bool IsWriteable(Expression expression)
    {
        // Decides whether Expression.Assign may target the node.
        switch (expression.NodeType)
        {
            case ExpressionType.MemberAccess:
                // A property counts only if it has a setter. A field is excluded when it is
                // readonly or const.
                if (expression is MemberExpression memberexpr &&
                    memberexpr.Member is PropertyInfo property)
                    return property.CanWrite;
                else if (expression is MemberExpression memberexpr2 &&
                    memberexpr2.Member is FieldInfo field)
                    return !(field.IsInitOnly || field.IsLiteral);
                return false;
            case ExpressionType.Parameter:
                // A lambda parameter can always be reassigned.
                return true;
            // Only indexers backed by a property are checked; an index node without one, such as
            // an array element, falls to false.
            case ExpressionType.Index when expression is IndexExpression indexexpr && indexexpr.Indexer is { } propinfo:
                return propinfo.CanWrite;
            default:
                return false;
        }
    }

    public static Action<T, object> Setter<T>(string propname)
    {
        // Unlike the other builders this one has no catch, so an unknown member name throws to the
        // caller.
        var        par  = Expression.Parameter(typeof(T), "o");
        Expression prop = par;
        foreach (var part in propname.Split('.'))
        {
            prop = Expression.PropertyOrField(prop, part);
        }

        var        par2 = Expression.Parameter(typeof(object), "v");
        // Converting from object means the value must be of the member's exact type or a box of
        // it. For example, a boxed int passed for a long member throws InvalidCastException at
        // call time.
        UnaryExpression toarg = Expression.ConvertChecked(par2, prop.Type);
        Expression set;
        if(IsWriteable(prop))
        {
            try
            {
                set = Expression.Assign(prop, toarg);
            }
            catch
            {
                // If Assign is rejected, the delegate is built with an empty body and silently
                // does nothing.
                set = Expression.Empty();
            }
        }
        else
        {
            set = Expression.Empty();
        }
        Expression<Action<T, object>> lambda = Expression.Lambda<Action<T, object>>(set, par, par2);
        return lambda.Compile();
    }

    public static Action<object, object> Setter(Type objectType, string propname, Type type = null)
    {
        Action<object, object> setter = null;
        try
        {
            var        par  = Expression.Parameter(typeof(object), "o");
            Expression prop = Expression.ConvertChecked(par, objectType);
            foreach (var part in propname.Split('.'))
            {
                prop = Expression.PropertyOrField(prop, part);
            }

            var par2 = Expression.Parameter(typeof(object), "v");
            UnaryExpression toarg;
            if (type != null)
            {
                // With type set, the value is first unboxed to type and then converted to the
                // member type. For example, a boxed int with type typeof(int) can be stored in a
                // long member, where the direct conversion below would fail.
                toarg = Expression.ConvertChecked(Expression.Convert(par2, type), prop.Type);
            }
            else
            {
                toarg = Expression.ConvertChecked(par2, prop.Type);
            }

            Expression set;
            if (IsWriteable(prop))
            {
                try
                {
                    set = Expression.Assign(prop, toarg);
                }
                catch
                {
                    set = Expression.Empty();
                }
            }
            else
            {
                set = Expression.Empty();
            }

            Expression<Action<object, object>> lambda = Expression.Lambda<Action<object, object>>(set, par, par2);
            setter = lambda.Compile();
        }
        catch (Exception ex)
        {
            Logger.Send(LogType.Error, "", $"*** Unknown Error: {ex.Message}\n{ex.StackTrace}");
        }

        return setter;
    }

    public static Action<T, object> Setter<T>(string propname, string key)
    {
        Action<T, object> setter = null;
        try
        {
            var        par  = Expression.Parameter(typeof(T), "o");
            Expression prop = par;
            foreach (var part in propname.Split('.'))
            {
                prop = Expression.PropertyOrField(prop, part);
            }

            Expression indexexp = Expression.Constant(key, typeof(string));
            var        par2     = Expression.Parameter(typeof(object));
            // No writeability check is made, so a read-only indexer makes Assign throw, and the
            // caught error leaves the result null. The value goes in as object, which is already
            // the indexer's type.
            var indexer = prop.Type.GetDefaultMembers().OfType<PropertyInfo>().Where(p => p.PropertyType == typeof(object)).Select(p => new { p = p, pars = p.GetIndexParameters() }).Where(a => a.pars.Length == 1 && a.pars[0].ParameterType == typeof(string)).Select(a => a.p).Single();
            Expression<Action<T, object>> lambda = Expression.Lambda<Action<T, object>>(Expression.Assign(Expression.Property(prop, indexer, indexexp), par2), par, par2);
            setter = lambda.Compile();
        }
        catch (Exception ex)
        {
            Logger.Send(LogType.Error, "", $"*** Unknown Error: {ex.Message}\n{ex.StackTrace}");
        }

        return setter;
    }

    public static Action<object, object> Setter(Type objectType, string propname, string key)
    {
        Action<object, object> setter = null;
        try
        {
            var        par  = Expression.Parameter(typeof(object), "o");
            Expression prop = Expression.ConvertChecked(par, objectType);
            foreach (var part in propname.Split('.'))
            {
                prop = Expression.PropertyOrField(prop, part);
            }

            Expression indexexp = Expression.Constant(key, typeof(string));
            var        par2     = Expression.Parameter(typeof(object));
            var indexer = prop.Type.GetDefaultMembers().OfType<PropertyInfo>().Where(p => p.PropertyType == typeof(object)).Select(p => new { p = p, pars = p.GetIndexParameters() }).Where(a => a.pars.Length == 1 && a.pars[0].ParameterType == typeof(string)).Select(a => a.p).Single();
            Expression<Action<object, object>> lambda = Expression.Lambda<Action<object, object>>(Expression.Assign(Expression.Property(prop, indexer, indexexp), par2), par, par2);
            setter = lambda.Compile();
        }
        catch (Exception ex)
        {
            Logger.Send(LogType.Error, "", $"*** Unknown Error: {ex.Message}\n{ex.StackTrace}");
        }

        return setter;
    }
}
