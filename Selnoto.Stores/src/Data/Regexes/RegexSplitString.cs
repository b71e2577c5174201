/*
 * Source-generated regex matching runs without whitespace, commas or semicolons.
 */
using System.Text.RegularExpressions;

namespace Data.Regexes
{
    public partial class RegexSplitString
    {
        [GeneratedRegex(@"[^\s,;]+")]
        public partial Regex GenerateSplitter();
    }
}
