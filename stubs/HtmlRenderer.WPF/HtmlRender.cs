// Stand-in for HtmlRenderer.WPF (an HTML renderer, not served): a plain stand-in that measures and draws the text of the HTML, tags removed, without HTML layout.
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace TheArtOfDev.HtmlRenderer.WPF
{
    public static class HtmlRender
    {
        private static FormattedText Format(string html, double maxWidth)
        {
            var text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html ?? "", @"<br\s*/?>|</p>|</div>", "\n", RegexOptions.IgnoreCase), "<[^>]+>", ""));
            // Text is always drawn in one fixed font, size and colour, whereas the library applies
            // the HTML's own styles.
            var formatted = new FormattedText(text.Trim(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, Brushes.Black, 1.0);
            if (maxWidth > 0) formatted.MaxTextWidth = maxWidth;
            return formatted;
        }

        public static Size Measure(string html, double maxWidth = 0)
        {
            var formatted = Format(html, maxWidth);
            return new Size(formatted.WidthIncludingTrailingWhitespace, formatted.Height);
        }

        public static Size Render(DrawingContext g, string html, double left = 0, double top = 0, double maxWidth = 0)
        {
            var formatted = Format(html, maxWidth);
            g.DrawText(formatted, new Point(left, top));
            return new Size(formatted.WidthIncludingTrailingWhitespace, formatted.Height);
        }
    }
}
