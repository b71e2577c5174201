/*
 * Helpers for a dynamic grid UI component: sizing columns from their requested widths, creating
 * editor columns by reflection from a column's editor, and turning a column's filter predicates
 * into a row test. The sizing methods only read the component's ColumnList and RowHeight. Both
 * editor column overloads share one type map, built once from CoreUtils.Entities and cached in a
 * static field. The filter path compares rows as lowercase text, so every filter type, the
 * ordering ones included, works on strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using ObmeLor.Core;
using Syncfusion.Data;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.ScrollAxis;
using Expression = System.Linq.Expressions.Expression;
using Rectangle = System.Drawing.Rectangle;

namespace ObmeLor.DynamicGrid
{
    internal static class DynamicGridGridUIComponentExtension
    {
        /// <summary>
        /// Lazy cache behind EditorColumnMap; it stays null until the property is first read.
        /// </summary>
        private static Dictionary<Type, Type> _editorColumnMap;
        
        /// <summary>
        /// Returns requested widths keyed by column index. Image columns take RowHeight, and text,
        /// template and grid columns take their Width, where a Width of zero marks the column for
        /// auto-sizing. With manualautosize false, those zero entries are returned as zero.
        /// </summary>
        public static Dictionary<int, double> CalculateColumnSizes(this IDynamicGridGridUIComponent component, double width, bool manualautosize = true)
        {
            // The vertical scroll bar's width is taken off before the space is shared among
            // auto-sized columns.
            var cwidth = width - SystemParameters.VerticalScrollBarWidth;
            
            double fixedRequestedWidth = 0;
            int autoresizecolumns = 0;
            
            var columnSizes = new Dictionary<int, double>();
            
            for (int i = 0; i < component.ColumnList.Count; i++)
            {
                var column = component.ColumnList[i];
                switch (column)
                {
                    case DynamicImageColumn:
                        columnSizes[i] = component.RowHeight;
                        fixedRequestedWidth += columnSizes[i];
                        break;
                    case DynamicTextColumn tcolumn:
                        columnSizes[i] = tcolumn.Width;
                        if (tcolumn.Width != 0)
                        {
                            // A negative width is kept in the result as it is but adds nothing to
                            // the fixed total.
                            fixedRequestedWidth += Math.Max(0, columnSizes[i]);
                        }
                        else
                        {
                            autoresizecolumns++;
                        }
                        break;
                    case DynamicTemplateColumn tcolumn:
                        columnSizes[i] = tcolumn.Width;
                        if (tcolumn.Width != 0)
                        {
                            fixedRequestedWidth += Math.Max(0, columnSizes[i]);
                        }
                        else
                        {
                            autoresizecolumns++;
                        }
                        break;
                    case DynamicGridColumn gcolumn:
                        columnSizes[i] = gcolumn.Width;
                        if (gcolumn.Width != 0)
                        {
                            fixedRequestedWidth += Math.Max(0, columnSizes[i]);
                        }
                        else
                        {
                            autoresizecolumns++;
                        }

                        break;
                }
            }

            if (manualautosize && autoresizecolumns > 0)
            {
                // Example: 800 usable, 300 fixed and two auto columns give 250 each; with 400
                // usable the share is 50, which is raised to 100 below, so the columns can
                // overflow the width.
                var autowidth = (cwidth - fixedRequestedWidth) / autoresizecolumns;
                if (autowidth < 100) autowidth = 100;

                for (var i = 0; i < component.ColumnList.Count; i++)
                {
                    // Columns of any type not matched above never get an entry, and their
                    // missing indexes are skipped here.
                    if (columnSizes.TryGetValue(i, out var size) && size == 0)
                    {
                        columnSizes[i] = autowidth;
                    }
                }
            }
            return columnSizes;
        }


        /// <summary>
        /// Estimates the width the columns want: action columns add RowHeight, grid columns add
        /// Width, or 300 when Width is zero or negative, and other columns add nothing. Example: an
        /// action column with RowHeight 30 plus grid columns of 120 and 0 gives 450.
        /// </summary>
        public static int DesiredWidth(this IDynamicGridGridUIComponent component)
        {
            int width = 0;
            for (int i = 0; i < component.ColumnList.Count; i++)
            {
                var column = component.ColumnList[i];
                switch (column)
                {
                    case DynamicActionColumn:
                        width += component.RowHeight;
                        break;
                    case DynamicGridColumn gcolumn:
                        width += gcolumn.Width > 0 ? gcolumn.Width : 300;
                        break;
                    default:
                        break;
                }
            }

            return width;
        }
        
        private static Dictionary<Type, Type> EditorColumnMap
        {
            get
            {
                if (_editorColumnMap == null)
                {
                    // Maps the first generic argument of each editor column class's
                    // DynamicGridEditorColumn<,,> base to that class; ToDictionary throws if two
                    // classes share that argument.
                    _editorColumnMap = CoreUtils.Entities
                        .Where(x => x.IsClass && x.HasInterface<IDynamicGridEditorColumn>())
                        .Select(x => new KeyValuePair<Type,Type>(x.GetSuperclassDefinition(typeof(DynamicGridEditorColumn<,,>)).GenericTypeArguments[0], x))
                        .ToDictionary(x => x.Key, x => x.Value);
                }

                return _editorColumnMap;
            }
        }
        
        /// <summary>
        /// Finds the editor column class by the editor's runtime type. A class implementing
        /// IDynamicGridEditorColumn&lt;&gt; is closed over T, and other classes are built as they
        /// are. The constructor gets the column, and the new column is then bound to the component.
        /// Returns false when no class is mapped or no instance results.
        /// </summary>
        public static bool CreateEditorColumn<T>(this IDynamicGridGridUIComponent component, DynamicGridColumn column, [NotNullWhen(true)] out IDynamicGridEditorColumn newcol)
        {
            newcol = null;
            if(EditorColumnMap.TryGetValue(column.Editor.GetType(), out var type))
            {
                if (type.GetInterfaceDefinition(typeof(IDynamicGridEditorColumn<>)) != null)
                {
                    newcol = Activator.CreateInstance(type.MakeGenericType(typeof(T)), column) as IDynamicGridEditorColumn;
                }
                else
                {
                    newcol = Activator.CreateInstance(type, column) as IDynamicGridEditorColumn;
                }
                
                newcol?.UpdateUIComponent(component);
                
                return newcol != null;
            }
            
            return false;
        }
        
        /// <summary>
        /// Works like the generic overload but only for non-generic editor column classes; a mapped
        /// generic class leaves newcol null and returns false.
        /// </summary>
        public static bool CreateEditorColumn(this IDynamicGridGridUIComponent component, DynamicGridColumn column, [NotNullWhen(true)] out IDynamicGridEditorColumn newcol)
        {
            newcol = null;
            if(EditorColumnMap.TryGetValue(column.Editor.GetType(), out var type))
            {
                if (type.GetInterfaceDefinition(typeof(IDynamicGridEditorColumn<>)) == null)
                {
                    newcol = Activator.CreateInstance(type, column) as IDynamicGridEditorColumn;
                }
                
                newcol?.UpdateUIComponent(component);
                
                return newcol != null;
            }
            return false;
        }

        /// <summary>
        /// Both sides are lowercased strings, with null read as empty, so the ordering filters
        /// compare text: "10" is less than "9". Unknown filter types pass every row.
        /// </summary>
        private static bool FilterByPredicate(CoreRow row, string column, FilterPredicate predicate)
        {
            var r = row[column]?.ToString()?.ToLower() ?? "";
            var v = predicate.FilterValue?.ToString()?.ToLower() ?? "";
            
            
            return predicate.FilterType switch
            {
                FilterType.Contains => r.Contains(v),
                FilterType.EndsWith => r.EndsWith(v),
                FilterType.Equals => r.Equals(v),
                FilterType.GreaterThan => r.CompareTo(v) > 0,
                FilterType.GreaterThanOrEqual => r.CompareTo(v) >= 0,
                FilterType.LessThan => r.CompareTo(v) < 0,
                FilterType.LessThanOrEqual => r.CompareTo(v) <= 0,
                FilterType.NotContains => !r.Contains(v),
                FilterType.NotEndsWith => !r.EndsWith(v),
                FilterType.NotEquals => !r.Equals(v),
                FilterType.NotStartsWith => !r.StartsWith(v),
                FilterType.StartsWith => r.StartsWith(v),
                _ => true
            };
        }

        
        /// <summary>
        /// Folds the predicates left to right, joining each one to the result so far by its own
        /// PredicateType, so A or B and C means (A or B) and C. The first predicate's type is never
        /// used. Returns null when there are no predicates.
        /// </summary>
        public static Func<CoreRow, bool> ConvertColumnPredicates(this DynamicGridColumn gridColumn, IEnumerable<FilterPredicate> predicates)
        {
            Func<CoreRow, bool> result = null;
            
            foreach (var predicate in predicates)
            {
                var p = new Func<CoreRow, bool>(row =>
                    FilterByPredicate(row, gridColumn.ColumnName, predicate)
                );
                if (result == null)
                {
                    result = p;
                    continue;
                }

                // Copied so the new lambda calls the previous chain rather than itself.
                var prevP = result;
                
                if (predicate.PredicateType == PredicateType.And)
                {
                    result = r => prevP(r) && p(r);
                }
                else
                {
                    result = r => prevP(r) || p(r);
                }
            }

            return result;
        }
    }
}
