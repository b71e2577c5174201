/*
 * Shows a grid filter as a WPF button. The nested ButtonComponent, a
 * DynamicGridFilterComponent<T>, does the filtering work and calls back into its owning button to
 * redraw the icon and caption. The button's events and BuiltInFilters pass straight through to
 * that component, so handlers attach to the component rather than to the button. A click runs the
 * normal button click handling first and then asks the component to filter.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using ObmeLor.Clients;

namespace ObmeLor.Wpf
{
    public class FilterButton<T> : Button
    {
        /// <summary>
        /// Adapter that turns the base component's image-and-text updates into changes to the
        /// owning button's content, and exposes its filter action to the click.
        /// </summary>
        class ButtonComponent : DynamicGridFilterComponent<T>
        {
            FilterButton<T> Button;

            public ButtonComponent(FilterButton<T> button, IConfiguration<CoreFilterDefinitions> globalConfiguration, IConfiguration<CoreFilterDefinitions> userConfiguration) : base(globalConfiguration, userConfiguration)
            {
                Button = button;
            }

            protected override void UpdateButtonText(ImageSource image, string text)
            {
                Button.Update(image, text);
            }

            /// <summary>
            /// Bitmap images are converted with ImageUtils.AsBitmapImage first, so both overloads
            /// end in the same Update layout routine.
            /// </summary>
            protected override void UpdateButtonText(System.Drawing.Bitmap image, string text)
            {
                Button.Update(ImageUtils.AsBitmapImage(image, true), text);
            }

            public void Click()
            {
                DoFilter();
            }
        }

        private ButtonComponent Component;

        /// <summary>
        /// The accessors forward to Component, so the button keeps no handler list of its own and
        /// subscribers see events raised by the component.
        /// </summary>
        public event DynamicGridFilterComponent<T>.FilterSelectedHandler OnFiltersSelected
        {
            add { Component.OnFiltersSelected += value; }
            remove { Component.OnFiltersSelected -= value; }
        }

        public event DynamicGridFilterComponent<T>.FilterRefreshHandler OnFilterRefresh
        {
            add { Component.OnFilterRefresh += value; }
            remove { Component.OnFilterRefresh -= value; }
        }

        public List<DynamicGridFilterComponentBuiltInFilter<T>> BuiltInFilters
        {
            get { return Component.BuiltInFilters;  }
        }

        public FilterButton(IConfiguration<CoreFilterDefinitions> globalConfiguration, IConfiguration<CoreFilterDefinitions> userConfiguration)
        {
            // Created first because every event accessor and property on the button dereferences
            // Component.
            Component = new ButtonComponent(this, globalConfiguration, userConfiguration);

            SetValue(BorderBrushProperty, new SolidColorBrush(Colors.Gray));
            SetValue(BorderThicknessProperty, new Thickness(0.75));
            Height = 30;
            Padding = new Thickness(2);
            // The initial look is the filter icon on its own, because an empty caption makes
            // Update show only the image.
            Update(WPF.Lucide.filter, "");
        }
        public void SetSettings(DynamicGridSelectedFilterSettings settings, bool refresh)
        {
            Component.SetSettings(settings, refresh);
        }

        /// <summary>
        /// Replaces Content on every call. With a caption it becomes a horizontal panel holding the
        /// image and a label. Without one it is the bare image. The label copies the button's
        /// ToolTip as it is at the time of the call, so a later tooltip change shows only after the
        /// next update.
        /// </summary>
        private void Update(ImageSource image, string text)
        {
            var img = new Image() { Source = image, Margin = new Thickness(4) };
            if (!String.IsNullOrEmpty(text))
            {
                var prop = new StackPanel();
                prop.Orientation = Orientation.Horizontal;
                prop.MaxWidth = double.MaxValue;

                var label = new Label();
                label.Content = text;
                label.VerticalAlignment = VerticalAlignment.Stretch;
                label.VerticalContentAlignment = VerticalAlignment.Center;
                label.Margin = new Thickness(2, 0, 0, 0);
                label.ToolTip = this.ToolTip;

                prop.Children.Add(img);
                prop.Children.Add(label);

                Content = prop;
            }
            else
            {
                Content = img;
            }
        }

        protected override void OnClick()
        {
            // The base click runs first, raising the Click event or command, and only then does
            // the component open its filter handling.
            base.OnClick();
            Component.Click();
        }

        public Filter<T> GetFilter()
        {
            return Component.GetFilter();
        }
    }
}
