/*
 * Converts a quantity and a cost through per-unit conversion scripts, keeping the compiled scripts
 * in a static cache keyed by dimension-unit ID. The cache loads lazily: when no cache exists, the
 * first conversion or HasConversion call fetches the units through the supplied delegate or query
 * provider. ReloadDimensionScriptCache refreshes chosen units, and ResetDimensionScriptCache
 * forces a full reload. Every overload goes through DoConvertDimensions, which feeds the inputs
 * into the script, runs it and reads the results back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Scripting;

namespace PRSDimensionUtils
{
    public static class DimensionUtils
    {
        /// <summary>
        /// Null means not yet loaded, while an empty dictionary means loaded with no usable
        /// scripts; only null triggers a load.
        /// </summary>
        private static Dictionary<Guid, ScriptDocument>? _dimensionscriptcache = null;

        /// <summary>
        /// After this, the next conversion or HasConversion call reloads every unit rather than
        /// only selected ones.
        /// </summary>
        public static void ResetDimensionScriptCache()
        {
            _dimensionscriptcache = null;
        }

        [MemberNotNull(nameof(_dimensionscriptcache))]
        public static void ReloadDimensionScriptCache(Guid[]? ids, Func<Filter<ProductDimensionUnit>, Columns<ProductDimensionUnit>, CoreTable> reload)
        {
            // Existing entries are kept, so reloading a subset of IDs merges into the cache
            // instead of replacing it.
            _dimensionscriptcache ??= new();
            // A null ids array applies no filter and fetches every unit; only the ID and
            // Conversion columns are requested.
            var scripts = reload(
                    ids != null ? Filter<ProductDimensionUnit>.Where(x => x.ID).InList(ids) : null,
                    Columns.None<ProductDimensionUnit>()
                        .Add(x => x.ID)
                        .Add(x => x.Conversion)
                )
                .ToDictionary<ProductDimensionUnit, Guid, string>(x => x.ID, x => x.Conversion);

            // Only IDs returned by the query are touched: with ids [A, B] and only A returned, any
            // cached script for B stays.
            foreach (var id in scripts.Keys)
            {
                // A blank conversion, or a script that fails to compile, evicts the unit, so
                // HasConversion then reports false for it.
                var doc = !string.IsNullOrWhiteSpace(scripts[id]) ? new ScriptDocument(scripts[id]) : null;
                if (doc?.Compile() == true)
                {
                    _dimensionscriptcache[id] = doc;
                }
                else
                {
                    _dimensionscriptcache.Remove(id);
                }
                
            }
        }

        public static void ReloadDimensionScriptCache(Guid[]? ids, IQueryProvider<ProductDimensionUnit> query)
        {
            ReloadDimensionScriptCache(ids, (f, c) => query.Query(f, c, null, null));
        }

        private static bool DoConvertDimensions(IDimensions? dimensions, ref double quantity, ref double cost, IQueryProvider<ProductDimensionUnit> reload)
        {
            return DoConvertDimensions(dimensions, ref quantity, ref cost, (f, c) => reload.Query(f, c, null, null));
        }

        /// <summary>
        /// Returns true only when the unit has a cached script and its conversion method runs
        /// successfully; otherwise quantity and cost stay as passed in.
        /// </summary>
        private static bool DoConvertDimensions(IDimensions? dimensions, ref double quantity, ref double cost, Func<Filter<ProductDimensionUnit>, Columns<ProductDimensionUnit>, CoreTable> reload)
        {
            // A zero quantity returns before the cache is even loaded.
            if (dimensions == null || quantity.IsEffectivelyEqual(0))
            {
                return false;
            }
            if (_dimensionscriptcache == null)
            {
                ReloadDimensionScriptCache(null, reload);
            }
            if (_dimensionscriptcache!.TryGetValue(dimensions.Unit.ID, out var sd))
            {
                // Every call for this unit shares one compiled document, so all three inputs are
                // set afresh before each run.
                sd.SetValue("Quantity", quantity);
                sd.SetValue("Cost", cost);
                sd.SetValue("Dimensions", dimensions);

                if (sd.Execute("Module", DimensionUnit.ConvertDimensionsMethodName(), null, false))
                {
                    // The script's outputs come back as objects and are converted to double.
                    quantity = Convert.ToDouble(sd.GetValue("Quantity"));
                    cost = Convert.ToDouble(sd.GetValue("Cost"));
                    return true;
                }
            }

            return false;
        }

        public static bool ConvertDimensions(IDimensions? dimensions, ref double quantity, ref double cost, Func<Filter<ProductDimensionUnit>, Columns<ProductDimensionUnit>, CoreTable> reload)
        {
            return DoConvertDimensions(dimensions, ref quantity, ref cost, reload);
        }

        public static bool ConvertDimensions(IDimensions? dimensions, ref double quantity, ref double cost, IQueryProvider<ProductDimensionUnit> query)
        {
            return DoConvertDimensions(dimensions, ref quantity, ref cost, query);
        }

        /// <summary>
        /// This tuple form hides whether a conversion happened; unconverted input comes back as
        /// given, so (5, 2.5) returns (5, 2.5).
        /// </summary>
        public static (double Quantity, double Cost) ConvertDimensions(IDimensions? dimensions, double quantity, double cost, Func<Filter<ProductDimensionUnit>, Columns<ProductDimensionUnit>, CoreTable> reload)
        {
            DoConvertDimensions(dimensions, ref quantity, ref cost, reload);
            return (quantity, cost);
        }

        public static (double Quantity, double Cost) ConvertDimensions(IDimensions? dimensions, double quantity, double cost, IQueryProvider<ProductDimensionUnit> query)
        {
            DoConvertDimensions(dimensions, ref quantity, ref cost, query);
            return (quantity, cost);
        }
        
        /// <summary>
        /// Loads the cache on first use. Dimensions must be non-null, because its unit ID is read
        /// unconditionally.
        /// </summary>
        public static bool HasConversion(IDimensions? dimensions, Func<Filter<ProductDimensionUnit>, Columns<ProductDimensionUnit>, CoreTable> reload)
        {
            if (_dimensionscriptcache == null)
            {
                ReloadDimensionScriptCache(null, reload);
            }
            return _dimensionscriptcache!.ContainsKey(dimensions!.Unit.ID);
        }

        public static bool HasConversion(IDimensions? dimensions, IQueryProvider<ProductDimensionUnit> query)
        {
            return HasConversion(dimensions, (f, c) => query.Query(f, c, null, null));
        }

        /// <summary>
        /// Converts local copies and writes Qty and Cost back only when the script ran
        /// successfully.
        /// </summary>
        public static bool ConvertDimensions(this PurchaseOrderItem entity, IQueryProvider<ProductDimensionUnit> query)
        { 
            var dimensions = entity.Dimensions;
            var quantity = entity.Qty;
            var cost = entity.Cost;
            if (DoConvertDimensions(dimensions, ref quantity, ref cost, query))
            {
                entity.Cost = entity.Cost * entity.Qty / (quantity.IsEffectivelyEqual(0) ? 1 : quantity);
                entity.Qty = quantity;
                entity.Cost = cost;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resolves the three expressions to schema properties, reads their values through getters,
        /// and writes the converted values back through setters only on success.
        /// </summary>
        public static bool ConvertDimensions<T>(this T sender,
            System.Linq.Expressions.Expression<Func<T, IDimensions>> dimensions,
            System.Linq.Expressions.Expression<Func<T, double>> quantity,
            System.Linq.Expressions.Expression<Func<T, double>> cost,
            IQueryProvider<ProductDimensionUnit> reload)
            where T : BaseObject
        {
            var dimprop = DatabaseSchema.PropertyStrict<T, IDimensions>(dimensions);
            var qtyprop = DatabaseSchema.PropertyStrict<T, double>(quantity);
            var costprop = DatabaseSchema.PropertyStrict<T, double>(cost);

            var dim = (IDimensions) dimprop.Getter()(sender);
            var qty = Convert.ToDouble(qtyprop.Getter()(sender));
            var cst = Convert.ToDouble(costprop.Getter()(sender));

            if (DoConvertDimensions(dim, ref qty, ref cst, reload))
            {
                qtyprop.Setter()(sender, qty);
                costprop.Setter()(sender, cst);

                return true;
            }

            return false;
        } 
    }
}
