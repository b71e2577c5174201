/*
 * Colours an equipment shell light green when != finds it equal to the static SelectedShell, light
 * yellow otherwise.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using ObmeLor.Avalonia.Converters;

namespace PRS.Avalonia.Modules
{
    public class SelectedEquipmentColorConverter : AbstractConverter<EquipmentShell, IBrush>
    {
        /// <summary>
        /// Static, so one selection is shared by every instance of this converter.
        /// </summary>
        public static EquipmentShell? SelectedShell { get; set; }
        protected override IBrush Convert(EquipmentShell? value, object? parameter = null)
        {
            return value != SelectedShell ? Brushes.LightYellow : Brushes.LightGreen;
        }
    }
}
