/*
 * Passes every bound value through unchanged, so the same reference, null included, comes back out
 * of Convert.
 */
using System;
using System.Windows;
using System.Windows.Markup;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.WPF;

using Syncfusion.Windows.Shared;

namespace ObmeLor.DynamicGrid
{
    public class DocumentConverter : AbstractConverter<Object, Object>
    {
        public override object? Convert(object value)
        { 
            return value;
        }
    }
}
