/*
 * Text columns: the base one gets its cell value from a delegate and can apply a format string,
 * and the generic one reads the value from an expression over the row's object.
 */
using System;
using System.Windows;

using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid;

    public class DynamicTextColumn : DynamicActionColumn
    {

        public delegate object? GetTextDelegate(CoreRow? row);
        

        public GetTextDelegate? Text { get; protected set; }

        public Alignment Alignment { get; set; }

        public string Format { get; set; }

        protected DynamicTextColumn() : base()
        {
            Alignment = Alignment.Center;
            VerticalHeader = false;
        }

        public DynamicTextColumn(GetTextDelegate text, ActionDelegate? action = null):this()
        {
            Text = text;
            Action = action;
        }

        public override object? Data(CoreRow? row)
        {
            var text = Text?.Invoke(row);
            if (!string.IsNullOrWhiteSpace(Format))
            {
                // Format is applied as a composite format item, e.g. Format "N2" on 3.14159 gives
                // "3.14"; a null value becomes an empty string.
                return string.Format($"{{0:{Format}}}", text);   
            }
            return text;
        }
    }

    public class DynamicTextColumn<T> : DynamicTextColumn
    {
        public System.Linq.Expressions.Expression<System.Func<T, object>> Property { get; set; }

        /// <summary>
        /// Chains implicitly to the protected constructor, so centred alignment still applies.
        /// </summary>
        public DynamicTextColumn(System.Linq.Expressions.Expression<Func<T, object>> property, ActionDelegate? action = null)
        {
            Text = GetText;
            Action = action;
            Property = property;
        }

        private object GetText(CoreRow? row)
        {
            // A null row or a null value shows as an empty string.
            return row?.Get<T, object>(Property, true) ?? "";
        }
    }
