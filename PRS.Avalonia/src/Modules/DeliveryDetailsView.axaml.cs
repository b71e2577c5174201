/*
 * Delivery details control that loads its markup when built and offers a static DateTime-to-bool
 * converter for its bindings.
 */
using System;
using System.Reactive;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using ObmeLor.Avalonia.Converters;

namespace PRS.Avalonia.Modules
{
    public partial class DeliveryDetailsView : UserControl
    {
        public DeliveryDetailsView()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// Yields CoreUtils.IsEmpty of the bound date; one static instance is shared by every view.
        /// </summary>
        public static IValueConverter DeliveryEnabledConverter = new FuncValueConverter<DateTime, bool>(x => ObmeLor.Core.CoreUtils.IsEmpty(x));

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
