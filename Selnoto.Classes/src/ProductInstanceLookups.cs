/*
 * Supplies lookup behaviour for product instances and an enclosed entity that holds minimum-stock
 * settings. The lookup applies no filter, sorts by Sequence and builds display text from unit size
 * and style description. The stock class keeps six values through GetValue/SetValue and takes
 * Product view rights for viewing and Product edit rights for editing or deleting.
 */
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class ProductInstanceLookups : EntityLookup<ProductInstance>
    {
        
        public override Filter<ProductInstance> DefineFilter() => new Filter<ProductInstance>().None();
        public override SortOrder<ProductInstance> DefineSortOrder() => new SortOrder<ProductInstance>(t => t.Sequence);
        
        /// <summary>
        /// Joins the non-blank values with single spaces, unit size first. For example, "500ml" and
        /// "Red" give "500ml Red", and a blank unit size gives just "Red". If both are missing, the
        /// result is an empty string.
        /// </summary>
        public override string FormatLookup(Dictionary<string, object> values, IEnumerable<string> exclude)
        {
            var parts = new List<object>();
            
            if ((values.TryGetValue("Dimensions.UnitSize", out var unitsize) &&
                 (!string.IsNullOrWhiteSpace(unitsize?.ToString()))))
                parts.Add(unitsize);
            if ((values.TryGetValue("Style.Description", out var style) &&
                 (!string.IsNullOrWhiteSpace(style?.ToString()))))
                parts.Add(style);
            return string.Join(" ", parts);
        }
    }
    
    /// <summary>
    /// Deleting needs the same Product edit right as editing.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<Product>), CanEdit = typeof(CanEdit<Product>), CanDelete = typeof(CanEdit<Product>))]
    public class ProductInstanceMinimumStock : EnclosedEntity
    {
        [CheckBoxEditor, EditorSequence(1)]
        public bool CustomUsage
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }
        
        [IntegerEditor, EditorSequence(2)]
        public int UsageDays
        {
            get => GetValue<int>();
            set => SetValue(value);
        }

        [IntegerEditor, EditorSequence(3)]
        public double UsageFactor
        {
            get => GetValue<double>();
            set => SetValue(value);
        }

        [IntegerEditor, EditorSequence(4)]
        public double StockFactor
        {
            get => GetValue<double>();
            set => SetValue(value);
        }
        
        [CheckBoxEditor, EditorSequence(5)]
        public bool CustomStockLevel
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        [IntegerEditor, EditorSequence(6), LoggableProperty]
        public int StockLevel
        {
            get => GetValue<int>();
            set => SetValue(value);
        }
    }
}
