/*
 * Provides a test screen's view model: a month view's items, the last block interaction and the
 * first day of the week, all exposed as observable properties generated by the CommunityToolkit
 * source generator. The refresh menu action replaces the items with 30 random entries that fall
 * within the current and next month, and the other action reassigns the same entries as a new
 * collection. The two block callbacks write a description of what was held or clicked into Block.
 * A static converter chooses black or white foreground text for a given background brush.
 */
using Avalonia.Media;

using CommunityToolkit.Mvvm.ComponentModel;


using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;

using PRS.Avalonia.Modules;

using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace PRS.Avalonia;

public partial class TestViewModel: ModuleViewModel
{
    
    [ObservableProperty]
    private double firstDayOfWeekNumber;
    
    /// <summary>
    /// Computes relative luminance from the linearised channels and picks black above 0.179; e.g.
    /// pure red (255,0,0) gives 0.2126 and black text, while pure blue gives 0.0722 and white text;
    /// a null brush yields null.
    /// </summary>
    public static readonly global::Avalonia.Data.Converters.IValueConverter ForegroundConverter =
            new global::Avalonia.Data.Converters.FuncValueConverter<ISolidColorBrush, IBrush>(x =>
            {

                if (x is null) return null;
                
                var color = x.Color;
                
                var lum =  0.2126 * SrgbToLinear(color.R) + 0.7152 * SrgbToLinear(color.G) + 0.0722 * SrgbToLinear(color.B);
                if (lum > 0.179)
                    return new SolidColorBrush(Colors.Black);
                else
                    return new SolidColorBrush(Colors.White);
            });
        
        /// <summary>
        /// Converts one 0–255 sRGB channel to linear light; e.g. 128 gives 0.502, above 0.04045, so
        /// ((0.502+0.055)/1.055)^2.4 ≈ 0.216.
        /// </summary>
        internal static double SrgbToLinear(byte c)
        {
            var val = c / 255.0;
            if (val <= 0.04045){
                return val / 12.92;
            }else{
                return  Math.Pow((val + 0.055)/1.055, 2.4);
            }
        }

        public override string Title => "Test";

        [ObservableProperty] private ObservableCollection<MonthViewItem> _items = new();

        [ObservableProperty] private string _block = "";

        [ObservableProperty] private DateTime _currentDate = DateTime.Today;

        public TestViewModel() : base()
        {
            
            PrimaryMenu.Items.Add(new AvaloniaMenuItem(Images.refresh, Refresh));
            PrimaryMenu.Items.Add(new AvaloniaMenuItem(Images.notification, () =>
            {
                // Wraps the current items in a new collection instance so that bindings on Items
                // get a property change rather than a collection change.
                Items = new ObservableCollection<MonthViewItem>(Items);
            }));
            
        }

        /// <summary>
        /// When value is not a MonthViewItem, column is formatted as a date and start and end as
        /// hours and minutes of the TimeSpan.
        /// </summary>
        public void BlockHeld(object value, object column, TimeSpan start, TimeSpan end)
        {
            if (value is MonthViewItem a)
            {
                Block = $"Held {a.Name}";
            }
            else
            {
                Block = $"Held {column:dd/MM/yyyy}({start:hh\\:mm} - {end:hh\\:mm})";
            }
        }
        public void BlockClicked(object value, object column, TimeSpan start, TimeSpan end)
        {
            if (value is MonthViewItem a)
            {
                Block = $"Clicked {a.Name}";
            }
            else
            {
                Block = $"{column:dd/MM/yyyy}({start:hh\\:mm} - {end:hh\\:mm})";
            }
        }
        
        private void Refresh()
        {

            RebuildRandom();

        }

        /// <summary>
        /// Spans from the 1st of this month to the last day of next month; e.g. for 1 March to 30
        /// April, (end - now).Days is 60, start falls in 0..60 and amt in start..60, so each item's
        /// End is never before its Start. Colours are random and fully opaque.
        /// </summary>
        private void RebuildRandom()
        {
            Items.Clear();
            var today = DateTime.Today;
            var now = new DateTime(today.Year, today.Month, 1);

            var end = now.AddMonths(2).AddDays(-1);
            for (int i = 0; i < 30; i++)
            {
                var start = Random.Shared.Next(0, (end - now).Days + 1);
                var amt = Random.Shared.Next(start, (end - now).Days + 1);
                
                var bytes = new byte[3];
                Random.Shared.NextBytes(bytes);
                Items.Add(new MonthViewItem
                {
                    Start = now.AddDays(start),
                    End = now.AddDays(amt),
                    Name = RandomString(),
                    Colour = new SolidColorBrush(new Color(255, bytes[0], bytes[1], bytes[2]))
                });
            }
        }

        /// <summary>
        /// Gives 2 to 9 characters with codes 48 through 122, since the upper bounds of Next are
        /// exclusive.
        /// </summary>
        private static string RandomString()
        {
            var length = Random.Shared.Next(2, 10);
            var bytes = new byte[length];
            for (int i = 0; i < length; i++)
            {
                bytes[i] = ((byte)Random.Shared.Next(48, 123));
            }
            return Encoding.ASCII.GetString(bytes);
        }

        /// <summary>
        /// Defaults to the range 0 to 24 hours; the maximum tick count itself is never returned.
        /// </summary>
        private static TimeSpan RandomTime(TimeSpan? minimum = null, TimeSpan? maximum = null)
        {
            minimum ??= TimeSpan.Zero;
            maximum ??= TimeSpan.FromHours(24);
            return new TimeSpan(Random.Shared.NextInt64(minimum.Value.Ticks, maximum.Value.Ticks));
        }

        /// <summary>
        /// Floors the slider value before the enum cast; e.g. 2.7 becomes 2, which is Tuesday.
        /// </summary>
        partial void OnFirstDayOfWeekNumberChanged(double value)
        {
            FirstDayOfWeek = (DayOfWeek)(int)Math.Floor(value);
        }

        [ObservableProperty]
        private DayOfWeek firstDayOfWeek;
}
