/*
 * Builds Filter<T> instances, either from a runtime Type through reflection or from a typed
 * property expression. The static Filter class holds the entry points. FilterBuilder<T, TProp>
 * pairs a Filter<T> with the property's compile-time type. The extension methods on the static
 * FilterBuilder class match that type, so only fitting comparisons compile: ordering for string,
 * int, long, float, double, decimal, DateTime and TimeSpan, text matching for string alone, and
 * equality plus list or subquery tests for any type. Each extension forwards to the same-named
 * method on the wrapped Filter<T> and returns that method's result. A usual chain is
 * Filter.Create(x => x.Prop) or New<T>().Of(...), then an optional Not(), then one comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Mime;
using ObmeLor.Core;

namespace ObmeLor.Core
{
    public static class Filter
    {
        /// <summary>
        /// Rejects a concrete type that can't be assigned to T, then builds Filter&lt;concrete&gt;
        /// by reflection, so the expression is checked against T while the filter is typed on the
        /// concrete class. Only the property path text crosses over, made by GetFullPropertyName
        /// with "." as the separator argument. Activator picks the constructor that takes that one
        /// string, and throws if there is none.
        /// </summary>
        public static IFilter Create<T>(Type concrete, Expression<Func<T, object>> expression)
        {
            if (!typeof(T).IsAssignableFrom(concrete))
                throw new Exception("Filter: " + concrete.EntityName() + " does not implement " + typeof(T).EntityName());
            var filter = typeof(Filter<>).MakeGenericType(concrete);
            var property = expression.GetFullPropertyName(".");
            // The as cast yields null, not an exception, if the created object isn't an IFilter.
            return Activator.CreateInstance(filter, new object[] { property }) as IFilter;
        }

        /// <summary>
        /// Parameterless form: the filter names no property, and nothing checks concrete against
        /// any interface.
        /// </summary>
        public static IFilter Create(Type concrete)
        {
            var filter = typeof(Filter<>).MakeGenericType(concrete);
            return Activator.CreateInstance(filter) as IFilter;
        }

        /// <summary>
        /// Takes the property path as text and passes it straight to the constructor; unlike the
        /// expression overload, no type check comes first, and the path isn't validated in this
        /// method.
        /// </summary>
        public static IFilter Create(Type concrete, string property)
        {
            var filter = typeof(Filter<>).MakeGenericType(concrete);
            return Activator.CreateInstance(filter, new object[] { property }) as IFilter;
        }

        /// <summary>
        /// Builds through the string overload, then sets Operator and Value on the resulting
        /// IFilter; the value isn't matched against op or the property type here.
        /// </summary>
        public static IFilter Create(Type concrete, string property, Operator op, object value)
        {
            var result = Filter.Create(concrete, property);
            result.Operator = op;
            result.Value = value;
            return result;
        }
        
        /// <summary>
        /// Starts from a property-less Filter&lt;T&gt; and returns what its All() returns;
        /// None&lt;T&gt; below does the same with None().
        /// </summary>
        public static Filter<T> All<T>()
        {
            return new Filter<T>().All();
        }

        public static Filter<T> None<T>()
        {
            return new Filter<T>().None();
        }
        
        /// <summary>
        /// Resolves the expression to a dotted path for a new Filter&lt;T&gt;; TProp survives only
        /// in the builder's type, where it chooses which extension methods apply.
        /// </summary>
        public static FilterBuilder<T, TProp> Create<T, TProp>(Expression<Func<T, TProp>> expression)
        {
            return new FilterBuilder<T, TProp>(new Filter<T>(expression.GetFullPropertyName(".")));
        }
        
        /// <summary>
        /// Returns a builder with no filter yet; its Of call names the property, which lets T be
        /// given once while TProp is inferred from the lambda, since C# can't infer only some of a
        /// method's type arguments.
        /// </summary>
        public static FilterBuilder<T> New<T>()
        {
            return new FilterBuilder<T>();
        }
    }
    
    /// <summary>
    /// Extension methods that finish a FilterBuilder&lt;T, TProp&gt; into a Filter&lt;T&gt;.
    /// Overloads are split by TProp because FilterBuilder&lt;T, int&gt; and FilterBuilder&lt;T,
    /// long&gt; are unrelated types. A comparison exists for a property type only where a block
    /// below declares it, so an ordering call on a bool property fails to compile.
    /// </summary>
    public static class FilterBuilder
    {
        /// <summary>
        /// Starts a filter on the property that the expression names, as Filter&lt;T&gt;.Where does.
        /// </summary>
        public static FilterBuilder<T, TProp> Where<T, TProp>(Expression<Func<T, TProp>> expression) => Filter<T>.Where(expression);

        /// <summary>
        /// Reference-type properties take the value as TProp, so null can be passed directly. The
        /// struct overload below takes TProp? instead; because the parameter types differ, both
        /// overloads can coexist and the constraints pick one. For an int property, IsEqualTo(5)
        /// binds to the struct form with 5 lifted to int?, and IsEqualTo(null) is accepted too.
        /// </summary>
        public static Filter<T> IsEqualTo<T, TProp>(this FilterBuilder<T, TProp> builder, TProp value) where TProp: class
        {
            return builder.Filter.IsEqualTo(value);
        }
        public static Filter<T> IsEqualTo<T, TProp>(this FilterBuilder<T, TProp> builder, TProp? value) where TProp: struct
        {
            return builder.Filter.IsEqualTo(value);
        }
        /// <summary>
        /// Shortcuts that start from the expression and finish in one call, through Where and the
        /// builder overloads above.
        /// </summary>
        public static Filter<T> IsEqualTo<T, TProp>(Expression<Func<T, TProp>> property, TProp value) where TProp: class => Where(property).IsEqualTo(value);
        public static Filter<T> IsEqualTo<T, TProp>(Expression<Func<T, TProp>> property, TProp? value) where TProp: struct => Where(property).IsEqualTo(value);
        /// <summary>
        /// Passes a FilterConstant to the same IsEqualTo target. Under its own name it never
        /// competes in overload resolution with the TProp forms, and it accepts any TProp.
        /// FilterConstants.Constants lists which constants suit a type and operator, but nothing
        /// here enforces that list.
        /// </summary>
        public static Filter<T> IsEqualToConstant<T, TProp>(this FilterBuilder<T, TProp> builder, FilterConstant value)
        {
            return builder.Filter.IsEqualTo(value);
        }

        /// <summary>
        /// Mirrors the IsEqualTo overloads with the same class/struct split, so a value-type
        /// property can be compared against null through TProp?.
        /// </summary>
        public static Filter<T> IsNotEqualTo<T, TProp>(this FilterBuilder<T, TProp> builder, TProp value) where TProp: class
        {
            return builder.Filter.IsNotEqualTo(value);
        }        
        public static Filter<T> IsNotEqualTo<T, TProp>(this FilterBuilder<T, TProp> builder, TProp? value) where TProp: struct
        {
            return builder.Filter.IsNotEqualTo(value);
        }
        /// <summary>
        /// Constant form of the not-equal test, open to any TProp like IsEqualToConstant.
        /// </summary>
        public static Filter<T> IsNotEqualToConstant<T, TProp>(this FilterBuilder<T, TProp> builder, FilterConstant value)
        {
            return builder.Filter.IsNotEqualTo(value);
        }

        #region String

        /// <summary>
        /// Ordering for string properties. There is no open FilterBuilder&lt;T, TProp&gt; ordering
        /// overload, so ordering works only for the types that have a block in this class. Each
        /// such type gets four value methods and four Constant twins, and each twin passes a
        /// FilterConstant to the same Filter&lt;T&gt; method as its value counterpart.
        /// </summary>
        public static Filter<T> IsGreaterThan<T>(this FilterBuilder<T, string> builder, string value)
        {
            return builder.Filter.IsGreaterThan(value);
        }

        public static Filter<T> IsGreaterThanConstant<T>(this FilterBuilder<T, string> builder, FilterConstant value)
        {
            return builder.Filter.IsGreaterThan(value);
        }

        public static Filter<T> IsGreaterThanOrEqualTo<T>(this FilterBuilder<T, string> builder, string value)
        {
            return builder.Filter.IsGreaterThanOrEqualTo(value);
        }

        public static Filter<T> IsGreaterThanOrEqualToConstant<T>(this FilterBuilder<T, string> builder, FilterConstant value)
        {
            return builder.Filter.IsGreaterThanOrEqualTo(value);
        }

        public static Filter<T> IsLessThan<T>(this FilterBuilder<T, string> builder, string value)
        {
            return builder.Filter.IsLessThan(value);
        }
        public static Filter<T> IsLessThanConstant<T>(this FilterBuilder<T, string> builder, FilterConstant value)
        {
            return builder.Filter.IsLessThan(value);
        }

        public static Filter<T> IsLessThanOrEqualTo<T>(this FilterBuilder<T, string> builder, string value)
        {
            return builder.Filter.IsLessThanOrEqualTo(value);
        }

        public static Filter<T> IsLessThanOrEqualToConstant<T>(this FilterBuilder<T, string> builder, FilterConstant value)
        {
            return builder.Filter.IsLessThanOrEqualTo(value);
        }
        
        #endregion
        
        #region Numeric
        
        
        #region int

        /// <summary>
        /// Ordering for int. An int builder binds only here: FilterBuilder&lt;T, int&gt; doesn't
        /// convert to the long or double builder, since generic classes are invariant, so each
        /// numeric type needs its own block.
        /// </summary>
        public static Filter<T> IsGreaterThan<T>(this FilterBuilder<T, int> builder, int value)
        {
            return builder.Filter.IsGreaterThan(value);
        }
        
        public static Filter<T> IsGreaterThanConstant<T>(this FilterBuilder<T, int> builder, FilterConstant value)
        {
            return builder.Filter.IsGreaterThan(value);
        }

        public static Filter<T> IsGreaterThanOrEqualTo<T>(this FilterBuilder<T, int> builder, int value)
        {
            return builder.Filter.IsGreaterThanOrEqualTo(value);
        }
        
        public static Filter<T> IsGreaterThanOrEqualToConstant<T>(this FilterBuilder<T, int> builder, FilterConstant value)
        {
            return builder.Filter.IsGreaterThanOrEqualTo(value);
        }

        public static Filter<T> IsLessThan<T>(this FilterBuilder<T, int> builder, int value)
        {
            return builder.Filter.IsLessThan(value);
        }
        
        public static Filter<T> IsLessThanConstant<T>(this FilterBuilder<T, int> builder, FilterConstant value)
        {
            return builder.Filter.IsLessThan(value);
        }

        public static Filter<T> IsLessThanOrEqualTo<T>(this FilterBuilder<T, int> builder, int value)
        {
            return builder.Filter.IsLessThanOrEqualTo(value);
        }
        
        public static Filter<T> IsLessThanOrEqualToConstant<T>(this FilterBuilder<T, int> builder, FilterConstant value)
        {
            return builder.Filter.IsLessThanOrEqualTo(value);
        }
        
        #endregion

        #region long

        /// <summary>
        /// Ordering for long; on a long builder an int argument such as 5 widens implicitly to long
        /// and binds here.
        /// </summary>
        public static Filter<T> IsGreaterThan<T>(this FilterBuilder<T, long> builder, long value)
        {
            return builder.Filter.IsGreaterThan(value);
        }
        
        public static Filter<T> IsGreaterThanConstant<T>(this FilterBuilder<T, long> builder, FilterConstant value)
        {
            return builder.Filter.IsGreaterThan(value);
        }

        public static Filter<T> IsGreaterThanOrEqualTo<T>(this FilterBuilder<T, long> builder, long value)
        {
            return builder.Filter.IsGreaterThanOrEqualTo(value);
        }
        
        public static Filter<T> IsGreaterThanOrEqualToConstant<T>(this FilterBuilder<T, long> builder, FilterConstant value)
        {
            return builder.Filter.IsGreaterThanOrEqualTo(value);
        }

        public static Filter<T> IsLessThan<T>(this FilterBuilder<T, long> builder, long value)
        {
            return builder.Filter.IsLessThan(value);
        }
        
        public static Filter<T> IsLessThanConstant<T>(this FilterBuilder<T, long> builder, FilterConstant value)
        {
            return builder.Filter.IsLessThan(value);
        }

        public static Filter<T> IsLessThanOrEqualTo<T>(this FilterBuilder<T, long> builder, long value)
        {
            return builder.Filter.IsLessThanOrEqualTo(value);
        }
        
        public static Filter<T> IsLessThanOrEqualToConstant<T>(this FilterBuilder<T, long> builder, FilterConstant value)
        {
            return builder.Filter.IsLessThanOrEqualTo(value);
        }
        
        #endregion

        #region Float

        /// <summary>
        /// Ordering for float; a double argument has no implicit conversion to float, so 2.5 must
        /// be written 2.5f to compile.
        /// </summary>
        public static Filter<T> IsGreaterThan<T>(this FilterBuilder<T, float> builder, float value)
        {
            return builder.Filter.IsGreaterThan(value);
        }
        
        public static Filter<T> IsGreaterThanConstant<T>(this FilterBuilder<T, float> builder, FilterConstant value)
        {
            return builder.Filter.IsGreaterThan(value);
        }

        public static Filter<T> IsGreaterThanOrEqualTo<T>(this FilterBuilder<T, float> builder, float value)
        {
            return builder.Filter.IsGreaterThanOrEqualTo(value);
        }
        
        public static Filter<T> IsGreaterThanOrEqualToConstant<T>(this FilterBuilder<T, float> builder, FilterConstant value)
        {
            return builder.Filter.IsGreaterThanOrEqualTo(value);
        }

        public static Filter<T> IsLessThan<T>(this FilterBuilder<T, float> builder, float value)
        {
            return builder.Filter.IsLessThan(value);
        }
        
        public static Filter<T> IsLessThanConstant<T>(this FilterBuilder<T, float> builder, FilterConstant value)
        {
            return builder.Filter.IsLessThan(value);
        }

        public static Filter<T> IsLessThanOrEqualTo<T>(this FilterBuilder<T, float> builder, float value)
        {
            return builder.Filter.IsLessThanOrEqualTo(value);
        }
        
        public static Filter<T> IsLessThanOrEqualToConstant<T>(this FilterBuilder<T, float> builder, FilterConstant value)
        {
            return builder.Filter.IsLessThanOrEqualTo(value);
        }
        
        #endregion

        #region Double
        
        /// <summary>
        /// Ordering for double; int, long and float arguments convert implicitly to double and bind
        /// here too.
        /// </summary>
        public static Filter<T> IsGreaterThan<T>(this FilterBuilder<T, double> builder, double value)
        {
            return builder.Filter.IsGreaterThan(value);
        }
        
        public static Filter<T> IsGreaterThanConstant<T>(this FilterBuilder<T, double> builder, FilterConstant value)
        {
            return builder.Filter.IsGreaterThan(value);
        }

        public static Filter<T> IsGreaterThanOrEqualTo<T>(this FilterBuilder<T, double> builder, double value)
        {
            return builder.Filter.IsGreaterThanOrEqualTo(value);
        }
        
        public static Filter<T> IsGreaterThanOrEqualToConstant<T>(this FilterBuilder<T, double> builder, FilterConstant value)
        {
            return builder.Filter.IsGreaterThanOrEqualTo(value);
        }

        public static Filter<T> IsLessThan<T>(this FilterBuilder<T, double> builder, double value)
        {
            return builder.Filter.IsLessThan(value);
        }
        
        public static Filter<T> IsLessThanConstant<T>(this FilterBuilder<T, double> builder, FilterConstant value)
        {
            return builder.Filter.IsLessThan(value);
        }

        public static Filter<T> IsLessThanOrEqualTo<T>(this FilterBuilder<T, double> builder, double value)
        {
            return builder.Filter.IsLessThanOrEqualTo(value);
        }
        
        public static Filter<T> IsLessThanOrEqualToConstant<T>(this FilterBuilder<T, double> builder, FilterConstant value)
        {
            return builder.Filter.IsLessThanOrEqualTo(value);
        }
        
        #endregion

        #region Decimal

        /// <summary>
        /// Ordering for decimal; a double literal doesn't convert implicitly to decimal, so 1.5
        /// must be written 1.5m, while int and long values convert.
        /// </summary>
        public static Filter<T> IsGreaterThan<T>(this FilterBuilder<T, decimal> builder, decimal value)
        {
            return builder.Filter.IsGreaterThan(value);
        }
        
        public static Filter<T> IsGreaterThanConstant<T>(this FilterBuilder<T, decimal> builder, FilterConstant value)
        {
            return builder.Filter.IsGreaterThan(value);
        }

        public static Filter<T> IsGreaterThanOrEqualTo<T>(this FilterBuilder<T, decimal> builder, decimal value)
        {
            return builder.Filter.IsGreaterThanOrEqualTo(value);
        }
        
        public static Filter<T> IsGreaterThanOrEqualToConstant<T>(this FilterBuilder<T, decimal> builder, FilterConstant value)
        {
            return builder.Filter.IsGreaterThanOrEqualTo(value);
        }
        
        public static Filter<T> IsLessThan<T>(this FilterBuilder<T, decimal> builder, decimal value)
        {
            return builder.Filter.IsLessThan(value);
        }
        
        public static Filter<T> IsLessThanConstant<T>(this FilterBuilder<T, decimal> builder, FilterConstant value)
        {
            return builder.Filter.IsLessThan(value);
        }

        public static Filter<T> IsLessThanOrEqualTo<T>(this FilterBuilder<T, decimal> builder, decimal value)
        {
            return builder.Filter.IsLessThanOrEqualTo(value);
        }
        
        public static Filter<T> IsLessThanOrEqualToConstant<T>(this FilterBuilder<T, decimal> builder, FilterConstant value)
        {
            return builder.Filter.IsLessThanOrEqualTo(value);
        }
        
        #endregion
        
        #endregion
        
        #region DateTime
        
        /// <summary>
        /// Ordering for DateTime. For DateTime and these four operators, FilterConstants.Constants
        /// offers the date constants that the Constant twins accept, and Resolve turns each one
        /// into a date.
        /// </summary>
        public static Filter<T> IsGreaterThan<T>(this FilterBuilder<T, DateTime> builder, DateTime value)
        {
            return builder.Filter.IsGreaterThan(value);
        }
        
        public static Filter<T> IsGreaterThanConstant<T>(this FilterBuilder<T, DateTime> builder, FilterConstant value)
        {
            return builder.Filter.IsGreaterThan(value);
        }

        public static Filter<T> IsGreaterThanOrEqualTo<T>(this FilterBuilder<T, DateTime> builder, DateTime value)
        {
            return builder.Filter.IsGreaterThanOrEqualTo(value);
        }
        
        public static Filter<T> IsGreaterThanOrEqualToConstant<T>(this FilterBuilder<T, DateTime> builder, FilterConstant value)
        {
            return builder.Filter.IsGreaterThanOrEqualTo(value);
        }

        public static Filter<T> IsLessThan<T>(this FilterBuilder<T, DateTime> builder, DateTime value)
        {
            return builder.Filter.IsLessThan(value);
        }
        
        public static Filter<T> IsLessThanConstant<T>(this FilterBuilder<T, DateTime> builder, FilterConstant value)
        {
            return builder.Filter.IsLessThan(value);
        }

        public static Filter<T> IsLessThanOrEqualTo<T>(this FilterBuilder<T, DateTime> builder, DateTime value)
        {
            return builder.Filter.IsLessThanOrEqualTo(value);
        }
        
        public static Filter<T> IsLessThanOrEqualToConstant<T>(this FilterBuilder<T, DateTime> builder, FilterConstant value)
        {
            return builder.Filter.IsLessThanOrEqualTo(value);
        }

        
        #endregion

        #region TimeSpan

        /// <summary>
        /// Ordering for TimeSpan; Operators.GetOperators likewise lists the comparison operators
        /// for TimeSpan properties.
        /// </summary>
        public static Filter<T> IsGreaterThan<T>(this FilterBuilder<T, TimeSpan> builder, TimeSpan value)
        {
            return builder.Filter.IsGreaterThan(value);
        }
        
        public static Filter<T> IsGreaterThanConstant<T>(this FilterBuilder<T, TimeSpan> builder, FilterConstant value)
        {
            return builder.Filter.IsGreaterThan(value);
        }

        public static Filter<T> IsGreaterThanOrEqualTo<T>(this FilterBuilder<T, TimeSpan> builder, TimeSpan value)
        {
            return builder.Filter.IsGreaterThanOrEqualTo(value);
        }
        
        public static Filter<T> IsGreaterThanOrEqualToConstant<T>(this FilterBuilder<T, TimeSpan> builder, FilterConstant value)
        {
            return builder.Filter.IsGreaterThanOrEqualTo(value);
        }

        public static Filter<T> IsLessThan<T>(this FilterBuilder<T, TimeSpan> builder, TimeSpan value)
        {
            return builder.Filter.IsLessThan(value);
        }
        
        public static Filter<T> IsLessThanConstant<T>(this FilterBuilder<T, TimeSpan> builder, FilterConstant value)
        {
            return builder.Filter.IsLessThan(value);
        }

        public static Filter<T> IsLessThanOrEqualTo<T>(this FilterBuilder<T, TimeSpan> builder, TimeSpan value)
        {
            return builder.Filter.IsLessThanOrEqualTo(value);
        }
        
        public static Filter<T> IsLessThanOrEqualToConstant<T>(this FilterBuilder<T, TimeSpan> builder, FilterConstant value)
        {
            return builder.Filter.IsLessThanOrEqualTo(value);
        }


        #endregion

        #region String
        
        /// <summary>
        /// Text matching exists only on string builders and, unlike ordering, has no FilterConstant
        /// variants.
        /// </summary>
        public static Filter<T> BeginsWith<T>(this FilterBuilder<T, string> builder, string value)
        {
            return builder.Filter.BeginsWith(value);
        }

        public static Filter<T> EndsWith<T>(this FilterBuilder<T, string> builder, string value)
        {
            return builder.Filter.EndsWith(value);
        }

        public static Filter<T> Contains<T>(this FilterBuilder<T, string> builder, string value)
        {
            return builder.Filter.Contains(value);
        }

        /// <summary>
        /// The pattern text is handed to Filter&lt;T&gt;.Regex as given; nothing here parses it.
        /// </summary>
        public static Filter<T> Regex<T>(this FilterBuilder<T, string> builder, string value)
        {
            return builder.Filter.Regex(value);
        }

        public static Filter<T> Resembles<T>(this FilterBuilder<T, string> builder, string value)
        {
            return builder.Filter.Resembles(value);
        }
        #endregion
        
        #region List
        
        /// <summary>
        /// params lets values be listed inline: InList(1, 2, 3) on an int property passes new int[]
        /// { 1, 2, 3 }, and a call with no values passes an empty array. There is no class/struct
        /// split here, so an int property can't list null.
        /// </summary>
        public static Filter<T> InList<T, TProp>(this FilterBuilder<T, TProp> builder, params TProp[] value)
        {
            return builder.Filter.InList(value);
        }

        public static Filter<T> NotInList<T, TProp>(this FilterBuilder<T, TProp> builder, params TProp[] value)
        {
            return builder.Filter.NotInList(value);
        }

        /// <summary>
        /// Expression shortcuts for InList and NotInList, in the same manner as the IsEqualTo
        /// shortcuts.
        /// </summary>
        public static Filter<T> InList<T, TProp>(Expression<Func<T, TProp>> property, params TProp[] value) => Where(property).InList(value);

        public static Filter<T> NotInList<T, TProp>(Expression<Func<T, TProp>> property, params TProp[] value) => Where(property).NotInList(value);

        /// <summary>
        /// Tests membership in another query: filter restricts U, and column picks the U property
        /// to match. Column and builder share TProp, so the column's type must equal the filtered
        /// property's type at compile time. The pair is wrapped as SubQuery&lt;U&gt; with
        /// Column.Create(column).
        /// </summary>
        public static Filter<T> InQuery<T, TProp, U>(this FilterBuilder<T, TProp> builder, Filter<U> filter,
            Expression<Func<U, TProp>> column)
        {
            return builder.Filter.InQuery(new SubQuery<U>(filter, Column.Create(column)));
        }

        /// <summary>
        /// Negated subquery test, built the same way as InQuery.
        /// </summary>
        public static Filter<T> NotInQuery<T, TProp, U>(this FilterBuilder<T, TProp> builder, Filter<U> filter,
            Expression<Func<U, TProp>> column)
        {
            return builder.Filter.NotInQuery(new SubQuery<U>(filter, Column.Create(column)));
        }
        
        #endregion

        /// <summary>
        /// Calls Not() on the wrapped Filter&lt;T&gt; and hands back the same builder so a
        /// comparison can follow. The filter is changed in place, and Not() runs before the
        /// comparison in call order.
        /// </summary>
        public static FilterBuilder<T, TProp> Not<T, TProp>(this FilterBuilder<T, TProp> builder)
        {
            builder.Filter.Not();
            return builder;
        }
    }

    /// <summary>
    /// Stateless starter returned by Filter.New&lt;T&gt;; each Of call builds a fresh
    /// Filter&lt;T&gt; through Filter.Create, so one starter can begin several independent filters.
    /// </summary>
    public class FilterBuilder<T>
    {
        public FilterBuilder<T, TProp> Of<TProp>(Expression<Func<T, TProp>> expression) =>
            Filter.Create(expression);
    }
    
    /// <summary>
    /// Carries the Filter&lt;T&gt; being built; TProp is not stored and only selects extension
    /// methods. The filter is set once in the constructor. Every extension except Not returns that
    /// same object's result rather than a new builder, while Not returns the builder.
    /// </summary>
    public class FilterBuilder<T, TProp>
    {
        public Filter<T> Filter { get; }
        public FilterBuilder(Filter<T> filter)
        {
            Filter = filter;
        }
    }
}
