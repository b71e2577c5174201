/*
 * A serialisable filter on one property with an operator, a value and a negation flag, holding
 * nested And and Or filters. Builder methods set the operator and value or add nested filters, and
 * each returns IFilter so calls chain. The filter can render itself as OData, list its column
 * names, and replace custom values through a supplied converter.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text.RegularExpressions;


namespace ObmeLor.Core;

public interface IFilter : ISerializeBinary
{
    String Property { get; set; }

    Type Type { get; }

    Operator Operator { get; set; }
    Object Value { get; set; }
    Boolean IsNot { get; set; }

    IEnumerable<IFilter> Ands { get; }
    IEnumerable<IFilter> Ors { get; }

    IFilter    And( IFilter filter );
    IFilter    And<T>(Expression<Func<T, Object>> expression);
    IFilter    And( string property );
    
    IFilter     Or ( IFilter filter );
    IFilter Or<T>(Expression<Func<T, Object>> expression);

    IFilter     IsEqualTo( Object value );
    IFilter     IsNotEqualTo( Object value );
    IFilter     IsGreaterThan( Object value );
    IFilter     IsGreaterThanOrEqualTo( Object value );
    IFilter     IsLessThan( Object value );
    IFilter     IsLessThanOrEqualTo( Object value );
    /// <summary>
    /// InList and NotInList each have an object overload and a typed TProp overload, and both take
    /// params, so values may be listed inline.
    /// </summary>
    IFilter     InList( params Object[] value );
    IFilter InList<TProp>(params TProp[] value);
    IFilter     NotInList( params Object[] value );
    public IFilter NotInList<TProp>(params TProp[] value);

    IFilter     BeginsWith( Object value );
    IFilter     Contains( Object value );
    IFilter     EndsWith( Object value );
    /// <summary>
    /// InQuery and NotInQuery take either a prepared SubQuery or a filter plus the column of U to
    /// match against.
    /// </summary>
    IFilter     InQuery<U>( SubQuery<U> value );
    IFilter     InQuery<U>( Filter<U> filter, Expression<Func<U, Object>> column );
    IFilter     NotInQuery<U>(SubQuery<U> value);
    IFilter     NotInQuery<U>(Filter<U> filter, Expression<Func<U, Object>> column);
    IFilter     Regex(string regex);
    IFilter     Resembles( string search );

    IFilter All();
    IFilter None();

    IFilter Not();
    
    String AsOData();

    IEnumerable<string> ColumnNames();

    /// <summary>
    /// The converter receives the filter and its CustomFilterValue, and may return null.
    /// </summary>
    public delegate object? ConvertCustomValueFunction(IFilter filter, CustomFilterValue value);

    void ConvertCustomValues(ConvertCustomValueFunction convert);
}
