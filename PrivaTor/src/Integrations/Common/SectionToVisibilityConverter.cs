/*
 * Shows an element only when the bound section's key equals Key. A null section gives a null key,
 * so it is visible only when Key is also null.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

using ObmeLor.WPF;

namespace PrivaTor.Integrations.Common
{
    public class SectionToVisibilityConverter : AbstractConverter<KeyValuePair<string, ImageSource>?, Visibility>
    {
        public string Key { get; set; }

        public override Visibility Convert(KeyValuePair<string, ImageSource>? value)
        {
            return (value?.Key == Key) ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
