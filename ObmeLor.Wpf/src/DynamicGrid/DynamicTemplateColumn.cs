/*
 * Two action columns: one hands each row itself to a caller-supplied element builder, and one
 * shows an image depending on whether a property of the row's object holds a non-default value.
 * The tick column uses its header image for the null row and offers a Blank / Not Blank filter
 * over the same test.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Linq;

using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid;

    /// <summary>
    /// Virtual columns provide custom data to a grid without having to retrieve it from a datasource
    /// </summary>
    public class DynamicTemplateColumn : DynamicActionColumn
    {
        public Func<CoreRow, FrameworkElement> Template { get; protected set; }


        public DynamicTemplateColumn(Func<CoreRow, FrameworkElement> template) : base() 
        {
            Template = template;
            VerticalHeader = false;
        }

        public override object? Data(CoreRow? row)
        {
            // The row itself is the cell data, for the Template function to build its element
            // from.
            return row;
        }
    }

    public class DynamicTickColumn<T, P> : DynamicImageColumn where T : BaseObject, new() where P: struct
    {
        private readonly ImageSource? Header;
        /// <summary>
        /// This initializer is overwritten by both constructors, even when they are passed null.
        /// </summary>
        private readonly ImageSource? Data = Lucide.check_circle;
        private readonly ImageSource? NoData;

        private readonly System.Linq.Expressions.Expression<Func<T, P>> Property;

        public DynamicTickColumn(System.Linq.Expressions.Expression<Func<T, P>> property,
            ImageSource? header, ImageSource? data, ImageSource? nodata, ActionDelegate? action = null) : base(r => null, action)
        {
            Header = header;
            Data = data;
            NoData = nodata;
            Property = property;
            Image = GetImage;
            GetFilter = () =>
            {
                return new StaticColumnFilter<bool>(HasData, new Tuple<string, bool>("(Blank)", false), new Tuple<string, bool>("(Not Blank)", true));
            };
        }

        public DynamicTickColumn(System.Linq.Expressions.Expression<Func<T, P>> property,
            string? header, bool dummy, ImageSource? data, ImageSource? nodata, ActionDelegate? action = null) : base(r => null, action)
        {
            HeaderText = header;
            Data = data;
            NoData = nodata;
            Property = property;
            Image = GetImage;
            GetFilter = () => { return new StaticColumnFilter<bool>(HasData, new Tuple<string, bool>("(Blank)", false), new Tuple<string, bool>("(Not Blank)", true)); };
        }

        private ImageSource? GetImage(CoreRow? row)
        {
            if (row == null)
                return Header;

            if (!HasData(row))
                return NoData;
            
            return Data;
        }

        private bool HasData(CoreRow row)
        {
            P value = row.Get<T, P>(Property, true);
            // A value equal to default(P) counts as blank, e.g. 0 for an int or DateTime.MinValue
            // for a DateTime.
            return !value.Equals(default(P));
        }

    }
