/*
 * Turns an expression result into a colour. Only strings are recognised: "#" followed by 6 or 8
 * hex digits, or a KnownColor name; anything else, including malformed hex, gives null.
 */
using System.Drawing;
using ObmeLor.Clients;

namespace ObmeLor.Core;

public static class DFLayoutUtils
{
    public static Color? ConvertObjectToColour(object? colour)
    {
        if (colour is string str)
        {
            if (str.StartsWith('#'))
            {
                var hexValue = str.TrimStart('#');
                try
                {
                    if (hexValue.Length == 6)
                    {
                        // Six digits are read as red, green and blue pairs with full opacity:
                        // "#FF8000" gives 255, 128, 0.
                        return Color.FromArgb(
                            int.Parse(hexValue.Substring(0, 2), System.Globalization.NumberStyles.HexNumber),
                            int.Parse(hexValue.Substring(2, 2), System.Globalization.NumberStyles.HexNumber),
                            int.Parse(hexValue.Substring(4, 2), System.Globalization.NumberStyles.HexNumber)
                        );
                    }

                    if (hexValue.Length == 8)
                    {
                        // Eight digits are one AARRGGBB value: "#80FF0000" is red with alpha 128.
                        return Color.FromArgb(int.Parse(hexValue, System.Globalization.NumberStyles.HexNumber));
                    }

                    return null;
                }
                catch (Exception e)
                {
                    Logger.Send(LogType.Error, "", "Error parsing colour '" + str + "': " + e.Message);
                    return null;
                }
            }
            // Names must match a KnownColor member exactly, such as "Red", since this TryParse
            // overload is case-sensitive.
            if(Enum.TryParse<KnownColor>(str, out var knownColor))
            {
                return Color.FromKnownColor(knownColor);
            }
            return null;
        }
        return null;
    }

    
}
