/*
 * Converts a map marker to its label, showing "??" for a null marker or label.
 */
using System;
using ObmeLor.WPF;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public class TestConverter: AbstractConverter<MapMarker, string>
    {
        public override string Convert(MapMarker value)
        {
            return value?.Label ?? "??";
        }
    }
}
