using System.Linq;
using System.Net;
using System.Text;

using ObmeLor.Core;

namespace PRSServer
{
    public partial class WebUtils
    {
        /// <summary>
        /// The layout as a grid of its labels and fields, each field an element of class
        /// "prs-web_utils-digital_form-field" named after the field and holding its value from data,
        /// with the type class that DigitalFormViewerScript reads; then the submit button and, when
        /// saveLabel is given, the save button. Fields without an HTML editor here show their value
        /// as text.
        /// </summary>
        public static string BuildDigitalFormViewer(DFLayout layout, Dictionary<string, object?>? data, bool readOnly,
            string? id, string[]? classList, string submitLabel, string? saveLabel)
        {
            var builder = new StringBuilder();
            builder.Append($"<div class=\"prs-web_utils-digital_form{(classList != null ? " " + string.Join(" ", classList) : "")}\"{(id != null ? $" id=\"{id}\"" : "")}>");
            builder.Append($"<div style=\"display: grid;grid-template-columns: {string.Join(" ", layout.ColumnWidths.Select(GridSize))};" +
                $"grid-template-rows: {string.Join(" ", layout.RowHeights.Select(GridSize))};\">");
            foreach (var element in layout.Elements)
            {
                // CSS grid lines count from 1, so Row and Column are taken as 1-based. For
                // example, Row 2 with RowSpan 3 covers rows 2 to 4.
                var style = $"grid-row: {element.Row} / span {element.RowSpan};grid-column: {element.Column} / span {element.ColumnSpan};";
                if (element is DFLayoutLabel label)
                    builder.Append($"<div style=\"{style}\">{WebUtility.HtmlEncode(label.Caption)}</div>");
                else if (element is DFLayoutField field)
                    builder.Append(BuildDigitalFormField(field, data?.GetValueOrDefault(field.Name), style, readOnly));
            }
            builder.Append("</div><div class=\"prs-web_utils-digital_form-save_cont\">");
            // Read-only forms get no buttons. The save button appears only when saveLabel is
            // given.
            if (!readOnly)
            {
                builder.Append($"<button class=\"prs-button prs-web_utils-digital_form-submit\">{WebUtility.HtmlEncode(submitLabel)}</button>");
                if (saveLabel != null)
                    builder.Append($"<button class=\"prs-button prs-web_utils-digital_form-save\">{WebUtility.HtmlEncode(saveLabel)}</button>");
            }
            return builder.Append("</div></div>").ToString();
        }

        /// <summary>"*" and "auto" stay; a number is pixels.</summary>
        private static string GridSize(string size) =>
            size == "*" ? "1fr" : double.TryParse(size, out var pixels) ? $"{pixels}px" : size;

        private static string BuildDigitalFormField(DFLayoutField field, object? value, string style, bool readOnly)
        {
            // Required is applied to inputs, text areas, lookups and radio buttons, but not to the
            // checkbox.
            var required = field.GetProperties().Required;
            var name = WebUtility.HtmlEncode(field.Name);
            string Class(string type) => $"prs-web_utils-digital_form-field prs-web_utils-digital_form-{type}";
            // Values are HTML-encoded. Disabled inputs are left out of a browser form submission.
            string Input(string type, string inputType, string? text) =>
                $"<input class=\"{Class(type)}\" name=\"{name}\" type=\"{inputType}\" style=\"{style}\" value=\"{WebUtility.HtmlEncode(text ?? "")}\"{(readOnly ? " disabled" : "")}{(required ? " required" : "")}/>";
            switch (field)
            {
                case DFLayoutOptionField option:
                    // Options are comma-separated and trimmed, so "A, B" gives "A" and "B".
                    var options = option.Properties.Options.Split(',', StringSplitOptions.TrimEntries);
                    // A combo becomes a lookup whose value and text are both the option. Other
                    // option types become radio buttons.
                    return option.Properties.OptionType == DFLayoutOptionType.Combo
                        ? BuildLookupField(options.Select(x => new Tuple<string, string?>(x, null)), value?.ToString(), style, Class("lookup"), readOnly, required, name)
                        : BuildRadioButtons(options, value?.ToString(), style, "prs-web_utils-digital_form-field", readOnly, required, name);
                case DFLayoutBooleanField:
                    // Checked only when the value is the boolean true. Strings such as "true" stay
                    // unchecked.
                    return $"<input class=\"{Class("boolean")}\" name=\"{name}\" type=\"checkbox\" style=\"{style}\"{(value is true ? " checked" : "")}{(readOnly ? " disabled" : "")}/>";
                case DFLayoutIntegerField:
                    return Input("integer", "number", value?.ToString());
                case DFLayoutDoubleField:
                    // Invariant culture keeps "." as the decimal point that number inputs expect,
                    // so 1.5 is written "1.5", never "1,5".
                    return Input("double", "number", value is IFormattable number ? number.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : null);
                case DFLayoutDateField:
                    // Date inputs need yyyy-MM-dd. A value that is not a DateTime renders empty.
                    return Input("date", "date", value is DateTime date ? date.ToString("yyyy-MM-dd") : null);
                case DFLayoutDateTimeField:
                    // datetime-local takes minutes at most, so seconds are dropped. For example,
                    // 09:05:30 becomes "2024-01-31T09:05".
                    return Input("datetime", "datetime-local", value is DateTime dateTime ? dateTime.ToString("yyyy-MM-ddTHH:mm") : null);
                case DFLayoutPasswordField:
                    return Input("password", "password", value?.ToString());
                case DFLayoutURLField:
                    return Input("url", "url", value?.ToString());
                case DFLayoutTextField or DFLayoutNoteField:
                    return $"<textarea class=\"{Class("text")}\" name=\"{name}\" style=\"{style}\"{(readOnly ? " disabled" : "")}{(required ? " required" : "")}>{WebUtility.HtmlEncode(value?.ToString() ?? "")}</textarea>";
                default:
                    // Any field type without a case here falls back to a plain text input showing
                    // ToString().
                    return Input("string", "text", value?.ToString());
            }
        }
    }
}
