// Stand-in for Inflector (not served): Pluralize for a culture, with the default culture settable; Humanizer does the work.
using System.Globalization;
using Humanizer;

namespace Inflector;

public class Inflector
{
    public static Func<CultureInfo> SetDefaultCultureFunc { get; set; } = () => CultureInfo.CurrentUICulture;

    public Inflector(CultureInfo culture) { Culture = culture; }

    public CultureInfo Culture { get; }

    /// <summary>The plural of a word, for its culture's language.</summary>
    public string Pluralize(string word) => word.Pluralize(inputIsKnownToBeSingular: false);
}
