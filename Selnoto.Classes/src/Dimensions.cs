/*
 * Gathers shared helpers for any object carrying an IDimensions value. Six columns (unit ID,
 * quantity, length, width, height and weight) act as a dimension's identity, and equality filters,
 * link pairs, column-index arrays and row readers are all built from those six in the same order.
 * Each helper turns a property expression into a dotted prefix with GetFullPropertyName, then
 * appends each column's Property name to it. GetFilterColumnIndices produces the array that
 * ToDimensions(row, indices) reads by position, so the two must keep the same order. ColumnsType
 * picks one of three column sets for loading, and Evaluate runs a unit formula over the five
 * numeric values.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes;

public static class Dimensions
{
    /// <summary>
    /// The extra members are aliases, not separate choices: Clean and FromColumns equal Local, and
    /// Full and AllDimensions equal All, so a switch on the value cannot tell them apart.
    /// </summary>
    public enum ColumnsType
    {
        Local,
        Data,
        All,
        Clean = Local, FromColumns = Local, Full = All, AllDimensions = All
    }

    /// <summary>
    /// The helpers below use only each column's Property name, joined after a parent path prefix;
    /// the selector itself is not evaluated here.
    /// </summary>
    public static readonly Column<IDimensions> unitid = new( x => x.Unit.ID );
    public static readonly Column<IDimensions> quantity = new ( x => x.Quantity );
    public static readonly Column<IDimensions> length = new ( x => x.Length );
    public static readonly Column<IDimensions> width = new ( x => x.Width );
    public static readonly Column<IDimensions> height = new ( x => x.Height );
    public static readonly Column<IDimensions> weight = new ( x => x.Weight );
    
    /// <summary>
    /// unitSize and value are left out of GetFilterColumns, so they play no part in equality
    /// filters, links or index arrays, although every column set below still loads them.
    /// </summary>
    public static readonly Column<IDimensions> unitSize = new ( x => x.UnitSize );
    public static readonly Column<IDimensions> value = new ( x => x.Value );

    /// <summary>
    /// Yields the six identity columns in the order shared by GetLinks, GetFilterColumnIndices and
    /// ToDimensions.
    /// </summary>
    public static IEnumerable<Column<IDimensions>> GetFilterColumns()
    {
        yield return unitid;
        yield return quantity;
        yield return length;
        yield return width;
        yield return height;
        yield return weight;
    }
    
    /// <summary>
    /// The incoming filter's property is the dimensions path. It is overwritten with that path plus
    /// the unit ID column, and the remaining five conditions are chained with And under the same
    /// prefix. The method returns Parent when there is one, so a caller in a nested filter
    /// continues with the enclosing filter rather than this leaf.
    /// </summary>
    public static Filter<T> DimensionEquals<T>(this Filter<T> filter, IDimensions dim)
    {
        var parentName = filter.Property + ".";
        filter.Property = parentName + unitid.Property;
        filter.IsEqualTo(dim.Unit.ID);
        filter.And<double>(parentName + quantity.Property).IsEqualTo(dim.Quantity);
        filter.And<double>(parentName + length.Property).IsEqualTo(dim.Length);
        filter.And<double>(parentName + width.Property).IsEqualTo(dim.Width);
        filter.And<double>(parentName + height.Property).IsEqualTo(dim.Height);
        filter.And<double>(parentName + weight.Property).IsEqualTo(dim.Weight);
        return (filter.Parent ?? filter);
    }

    /// <summary>
    /// Overload for a builder typed on a dimensions property. It forwards to the underlying Filter,
    /// so both entry points produce the same six conditions.
    /// </summary>
    public static Filter<T> DimensionEquals<T, TProp>(this FilterBuilder<T,TProp> filter, IDimensions dim) where TProp : IDimensions
    {
        return filter.Filter.DimensionEquals(dim);
    }

    /// <summary>
    /// Convenience overload for the case where both types expose their dimensions through a
    /// property named Dimensions; the IDimensioned constraints are what let these selectors
    /// compile.
    /// </summary>
    public static IEnumerable<KeyValuePair<Expression<Func<T,object>>, Expression<Func<U,object>>>> GetLinks<T,U>()
        where T : IDimensioned
        where U : IDimensioned
    {

        Expression<Func<T, IDimensions>> tDimensions = x => x.Dimensions;
        Expression<Func<U, IDimensions>> uDimensions = x => x.Dimensions;

        return GetLinks<T, U>(tDimensions, uDimensions);

    }
    
    /// <summary>
    /// Pairs each identity column on T with the same column on U, and each side gets its own path
    /// prefix, so the two dimension properties may sit at different depths. The pairs are produced
    /// lazily by yield, so the prefixes are computed only when the sequence is enumerated.
    /// </summary>
    public static IEnumerable<KeyValuePair<Expression<Func<T,object>>, Expression<Func<U,object>>>> GetLinks<T,U>(Expression<Func<T, IDimensions>> tDimensions, Expression<Func<U, IDimensions>> uDimensions)
    {

        var tPrefix = tDimensions.GetFullPropertyName(".") + ".";
        var uPrefix = uDimensions.GetFullPropertyName(".") + ".";

        yield return new KeyValuePair<Expression<Func<T, object>>, Expression<Func<U, object>>>(CoreUtils.GetPropertyExpression<T>(tPrefix + unitid.Property), CoreUtils.GetPropertyExpression<U>(uPrefix + unitid.Property));
        yield return new KeyValuePair<Expression<Func<T, object>>, Expression<Func<U, object>>>(CoreUtils.GetPropertyExpression<T>(tPrefix + quantity.Property), CoreUtils.GetPropertyExpression<U>(uPrefix + quantity.Property));
        yield return new KeyValuePair<Expression<Func<T, object>>, Expression<Func<U, object>>>(CoreUtils.GetPropertyExpression<T>(tPrefix + length.Property), CoreUtils.GetPropertyExpression<U>(uPrefix + length.Property));
        yield return new KeyValuePair<Expression<Func<T, object>>, Expression<Func<U, object>>>(CoreUtils.GetPropertyExpression<T>(tPrefix + width.Property), CoreUtils.GetPropertyExpression<U>(uPrefix + width.Property));
        yield return new KeyValuePair<Expression<Func<T, object>>, Expression<Func<U, object>>>(CoreUtils.GetPropertyExpression<T>(tPrefix + height.Property), CoreUtils.GetPropertyExpression<U>(uPrefix + height.Property));
        yield return new KeyValuePair<Expression<Func<T, object>>, Expression<Func<U, object>>>(CoreUtils.GetPropertyExpression<T>(tPrefix + weight.Property), CoreUtils.GetPropertyExpression<U>(uPrefix + weight.Property));
    }

    /// <summary>
    /// Looks up each identity column by its full dotted name among the given columns. The result
    /// order (unit ID, quantity, length, width, height, weight) is exactly what ToDimensions(row,
    /// indices) expects.
    /// </summary>
    public static int[] GetFilterColumnIndices<T>(Columns<T> columns,
        Expression<Func<T, IDimensions>> dimensions)
    {
        var prefix = dimensions.GetFullPropertyName(".") + ".";
        return new[]
        {
            columns.IndexOf(prefix + unitid.Property),
            columns.IndexOf(prefix + quantity.Property),
            columns.IndexOf(prefix + length.Property),
            columns.IndexOf(prefix + width.Property),
            columns.IndexOf(prefix + height.Property),
            columns.IndexOf(prefix + weight.Property)
        };
    }

    /// <summary>
    /// Same array, resolved against a table's columns. This lets the indices be computed once and
    /// reused for every row passed to ToDimensions.
    /// </summary>
    public static int[] GetFilterColumnIndices<T>(CoreTable table, Expression<Func<T, IDimensions>> dimensions)
    {
        var prefix = dimensions.GetFullPropertyName(".") + ".";
        return new[]
        {
            table.GetColumnIndex(prefix + unitid.Property),
            table.GetColumnIndex(prefix + quantity.Property),
            table.GetColumnIndex(prefix + length.Property),
            table.GetColumnIndex(prefix + width.Property),
            table.GetColumnIndex(prefix + height.Property),
            table.GetColumnIndex(prefix + weight.Property)
        };
    }

    /// <summary>
    /// Extension-method form of the table overload above, with identical results.
    /// </summary>
    public static int[] GetDimensionsFilterColumnIndices<T>(this CoreTable table, Expression<Func<T, IDimensions>> dimensions)
    {
        return GetFilterColumnIndices(table, dimensions);
    }
    
    /// <summary>
    /// Reads by position: index 0 must hold the unit ID as a Guid, and indices 1 to 5 hold
    /// quantity, length, width, height and weight, so the array needs at least six entries. The
    /// nested Unit = { ID = ... } initializer sets ID on the Unit object created by TDim's
    /// constructor rather than assigning a new Unit. That constructor must therefore supply a
    /// non-null Unit.
    /// </summary>
    public static TDim ToDimensions<TDim>(this CoreRow row,
        int[] columnIndices) where TDim : IDimensions, new()
    {
        return new TDim()
        {
            Unit = { ID = row.Get<Guid>(columnIndices[0]) },
            Quantity = row.Get<double>(columnIndices[1]),
            Length = row.Get<double>(columnIndices[2]),
            Width = row.Get<double>(columnIndices[3]),
            Height = row.Get<double>(columnIndices[4]),
            Weight = row.Get<double>(columnIndices[5])
        };
    }

    /// <summary>
    /// Reads the same six values by full name, built from the dim path prefix, so no precomputed
    /// index array is needed. It relies on the same Unit initializer rule as the index-based
    /// overload.
    /// </summary>
    public static TDim ToDimensions<T, TDim>(this CoreRow row,
        Expression<Func<T, TDim>> dim) where TDim : IDimensions, new()
    {
        var prefix = dim.GetFullPropertyName(".") + ".";
        return new TDim()
        {
            Unit =
            {
                ID = row.Get<Guid>(prefix + unitid.Property)
            },
            Length = row.Get<double>(prefix + length.Property),
            Quantity = row.Get<double>(prefix + quantity.Property),
            Width = row.Get<double>(prefix + width.Property),
            Height = row.Get<double>(prefix + height.Property),
            Weight = row.Get<double>(prefix + weight.Property)
        };
    }

    /// <summary>
    /// Smallest set: the six identity columns plus UnitSize and Value, with no unit metadata.
    /// </summary>
    public static Columns<T> LocalColumns<T>() where T : IDimensions
    {
        Columns<T> columns = Columns.None<T>();
        
        columns.Add(x => x.Unit.ID);
        columns.Add(x => x.Quantity);
        columns.Add(x => x.Length);
        columns.Add(x => x.Width);
        columns.Add(x => x.Height);
        columns.Add(x => x.Weight);
        columns.Add(x => x.UnitSize);
        columns.Add(x => x.Value);
        
        return columns;
    }

    /// <summary>
    /// Adds the unit's Format, Formula and the five Has flags to the local set.
    /// </summary>
    public static Columns<T> DataColumns<T>() where T : IDimensions
    {
        Columns<T> columns = Columns.None<T>();
        
        columns.Add(x => x.Unit.ID);
        columns.Add(x => x.Unit.Format);
        columns.Add(x => x.Unit.Formula);
        columns.Add(x => x.Unit.HasHeight);
        columns.Add(x => x.Unit.HasWeight);
        columns.Add(x => x.Unit.HasWidth);
        columns.Add(x => x.Unit.HasQuantity);
        columns.Add(x => x.Unit.HasLength);
        columns.Add(x => x.Quantity);
        columns.Add(x => x.Length);
        columns.Add(x => x.Width);
        columns.Add(x => x.Height);
        columns.Add(x => x.Weight);
        columns.Add(x => x.UnitSize);
        columns.Add(x => x.Value);
        
        return columns;
    }
    
    /// <summary>
    /// Adds the unit's Code and Description to the data set.
    /// </summary>
    public static Columns<T> AllColumns<T>() where T : IDimensions
    {
        Columns<T> columns = Columns.None<T>();
        
        columns.Add(x => x.Unit.ID);
        columns.Add(x => x.Unit.Format);
        columns.Add(x => x.Unit.Formula);
        columns.Add(x => x.Unit.HasHeight);
        columns.Add(x => x.Unit.HasWeight);
        columns.Add(x => x.Unit.HasWidth);
        columns.Add(x => x.Unit.HasQuantity);
        columns.Add(x => x.Unit.HasLength);
        
        // Exclusive to IDimensionUnit
        columns.Add(x => x.Unit.Code);
        columns.Add(x => x.Unit.Description);
        
        columns.Add(x => x.Quantity);
        columns.Add(x => x.Length);
        columns.Add(x => x.Width);
        columns.Add(x => x.Height);
        columns.Add(x => x.Weight);
        columns.Add(x => x.UnitSize);
        columns.Add(x => x.Value);
        
        return columns;
    }

    /// <summary>
    /// Adds the chosen set beneath the dim path through AddSubColumns. Local is the default, and
    /// any value outside the enum also falls back to Local.
    /// </summary>
    public static Columns<T> AddDimensionsColumns<T, TDim>(this Columns<T> columns,
        Expression<Func<T, TDim>> dim, ColumnsType type = ColumnsType.Local) where TDim : IDimensions
    {
        return columns.AddSubColumns(dim, type switch
        {
            ColumnsType.Data => DataColumns<TDim>(),
            ColumnsType.All => AllColumns<TDim>(),
            ColumnsType.Local => LocalColumns<TDim>(),
            _ => LocalColumns<TDim>()
        });
    }

    /// <summary>
    /// An empty or whitespace formula counts as success, with result set to default(T), for example
    /// 0 for double. When parsing, evaluating or converting throws, the exception is logged, result
    /// is set to default and the method returns false. Otherwise the formula's value is converted
    /// to T.
    /// </summary>
    public static bool Evaluate<T>(string formula, object quantity, object length, object width, object height, object weight, out T result)
    {
        if (!string.IsNullOrWhiteSpace(formula))
        {
            Dictionary<string, object> dict = new Dictionary<string, object>()
            {
                {"Quantity", Convert.ToDouble(quantity)},
                {"Length", Convert.ToDouble(length)},
                {"Width", Convert.ToDouble(width)},
                {"Height", Convert.ToDouble(height)},
                {"Weight", Convert.ToDouble(weight)},
            };
            
            try
            {
                CoreExpression expr = new CoreExpression(formula, null);
                object res = expr.Evaluate(dict);
                result = (T)CoreUtils.ChangeType(res, typeof(T));
                return true;
            }
            catch (Exception exception)
            {
                Logger.Send(LogType.Information, "", $"Error in Formula: [{formula}] ({exception.Message})");
                result = default; 
                return false;
            }
        }

        result = default(T);
        return true;
    }
    
    /// <summary>
    /// Returns a new T filled from the source by CopyFrom, so the caller gets a separate instance
    /// rather than the same reference.
    /// </summary>
    public static T Copy<T>(this T dim) where T : IDimensions, new()
    {
        T temp = new T();
        temp.CopyFrom(dim);

        return temp;
    }
    
}
