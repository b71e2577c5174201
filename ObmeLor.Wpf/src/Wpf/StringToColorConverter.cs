/*
 * Turns colour text, such as a name or a hex code, into a Color for bindings, and gives
 * Transparent for empty or whitespace text.
 */
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.Wpf
{
    public class StringToColorConverter : AbstractConverter<string, Color>
    {
        public override Color Convert(string value)
        {
            var colour = Colors.Transparent;
            
            if (value.IsNullOrWhiteSpace())
            {
                return colour;
            }
            
            // ColorConverter.ConvertFromString throws on text it cannot parse, and nothing here
            // catches that.
            object _colour = ColorConverter.ConvertFromString(value);
            
            if (_colour is Color)
            {
                colour = (Color)_colour;
            }
            else
            {
                return Colors.Transparent;
            }

            return colour;
        }

        /// <summary>
        /// Shared instance, so callers need not construct one.
        /// </summary>
        public static readonly StringToColorConverter Instance = new();
    }
}
