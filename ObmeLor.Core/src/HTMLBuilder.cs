/*
 * Builds an HTML fragment as a tree of nested builders. Each Start method returns a new child
 * builder for its tag, linked to the current one. The matching End method checks the tag name,
 * renders the child with ToString into the parent's body and returns the parent, so calls must be
 * chained in nesting order. The root made by the parameterless constructor has no tag name and
 * renders only its body. Table and cell default styles pass down to children, while each tag's own
 * style attribute comes from the style given when it starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ObmeLor.Core
{
    /// <summary>
    /// Maps CSS property names to values. ToString renders them as "name:value;" pairs inside a
    /// style attribute.
    /// </summary>
    public class HTMLStyle: Dictionary<string, string>
    {
        
    }
    
    public class HTMLBuilder
    {
        /// <summary>
        /// Keyed by attribute name, so adding the same name twice to one element throws.
        /// </summary>
        private readonly Dictionary<string, object?> _attributes = new();
        private Dictionary<string, string>? _styles = new();
        /// <summary>
        /// Holds already rendered inner HTML. A child's markup arrives here only when its End
        /// method runs, so a child that is never ended never appears in the output.
        /// </summary>
        private readonly StringBuilder body = new();
        /// <summary>
        /// Null for builders made without a parent, and those builders have nothing for EndTag to
        /// return to.
        /// </summary>
        private readonly HTMLBuilder? parent;

        /// <summary>
        /// Leaves TagName null, which makes this a root whose output is just its body.
        /// </summary>
        public HTMLBuilder()
        {
        }

        /// <summary>
        /// When a child comes from StartTag, its initializer then overwrites the copied
        /// DefaultStyle, so only table and cell styles really carry over.
        /// </summary>
        public HTMLBuilder(string TagName, HTMLBuilder? Parent)
        {
            this.TagName = TagName;
            parent = Parent;
            if (Parent != null)
            {
                DefaultStyle = Parent.DefaultStyle;
                TableStyle = Parent.TableStyle;
                CellStyle = Parent.CellStyle;
            }
        }

        public HTMLStyle? DefaultStyle { get; set; }

        public HTMLStyle? TableStyle { get; set; }

        public HTMLStyle? CellStyle { get; set; }

        public string TagName { get; }

        public HTMLBuilder AddContent(string? Content, HTMLFontStyle style = HTMLFontStyle.Regular)
        {
            if (style == HTMLFontStyle.Regular)
            {
                body.Append(Content);
                return this;
            }

            // A tagless temporary builder holds one b, i or u child. Ending that child writes, for
            // example, "<b>text</b>" into the temporary builder, whose ToString is then exactly
            // that markup.
            var fmt = new HTMLBuilder();
            if (style == HTMLFontStyle.Bold)
            {
                fmt = fmt.StartTag("b", null);
            }
            if (style == HTMLFontStyle.Italic)
            {
                fmt = fmt.StartTag("i", null);
            }
            if (style == HTMLFontStyle.Underline)
            {
                fmt = fmt.StartTag("u", null);
            }
            fmt.AddContent(Content);
            if (style != HTMLFontStyle.Regular)
            {
                fmt = fmt.EndTag();
            }
            body.Append(fmt);

            return this;
        }

        public HTMLBuilder AddContentFormat(string Format, params object[] args)
        {
            // Format follows string.Format rules, so literal braces in it must be doubled.
            body.AppendFormat(Format, args);
            return this;
        }

        private HTMLBuilder StartTag(string TagName, HTMLStyle? tagStyle)
            => new HTMLBuilder(TagName, this){DefaultStyle = tagStyle, TableStyle = TableStyle, CellStyle = CellStyle};

        private HTMLBuilder EndTag()
        {
            // Renders this element in full and appends it to the parent as plain content.
            parent!.AddContent(ToString(), HTMLFontStyle.Regular);
            return parent;
        }

        public HTMLBuilder AddAttribute(string Name, object? Value)
        {
            _attributes.Add(Name, Value);
            return this;
        }

        public HTMLBuilder StartBody(HTMLStyle? style = null)
        {
            return StartTag("body", style);
        }

        public HTMLBuilder EndBody()
        {
            // A mismatched End call, such as EndBody on a paragraph builder, throws instead of
            // closing the wrong tag.
            if (TagName.Equals("body"))
            {
                return EndTag();
            }

            throw new Exception("EndBody() Exception");
        }

        public HTMLBuilder StartFont(string Face, string Size)
        {
            // Face and size are stored as strings, so they render quoted, e.g. face="Arial".
            return StartTag("font", null).AddAttribute("face", Face).AddAttribute("size", Size);
        }

        public HTMLBuilder EndFont()
        {
            if (TagName.Equals("font"))
            {
                return EndTag();
            }

            throw new Exception("EndFont() Exception");
        }

        public HTMLBuilder StartParagraph(HTMLStyle? style = null)
        {
            return StartTag("p", style);
        }

        public HTMLBuilder AddBreak()
        {
            body.Append("<br>");
            return this;
        }

        public HTMLBuilder EndParagraph()
        {
            if (TagName.Equals("p"))
            {
                return EndTag();
            }

            throw new Exception("EndParagraph() Exception");
        }

        public HTMLBuilder StartTable(HTMLStyle? style = null)
        {
            // Without an explicit style, the inherited TableStyle becomes the table's style
            // attribute.
            return StartTag("table", style ?? TableStyle);
        }

        public HTMLBuilder EndTable()
        {
            if (TagName.Equals("table"))
            {
                return EndTag();
            }

            throw new Exception("EndTable() Exception");
        }

        public HTMLBuilder StartRow(HTMLStyle? style = null)
        {
            // Rows may start only directly inside a table builder, and cells only inside a row
            // builder.
            if (TagName.Equals("table"))
            {
                return StartTag("tr", style);
            }

            throw new Exception("StartRow() Exception");
        }

        public HTMLBuilder EndRow()
        {
            if (TagName.Equals("tr"))
            {
                return EndTag();
            }

            throw new Exception("EndRow() Exception");
        }

        public HTMLBuilder StartCell(HTMLStyle? style = null, int colspan = 1, int rowspan = 1, string width = "",
            Alignment align = Alignment.MiddleLeft, string color = "#FFFFFF00")
        {
            if (TagName.Equals("tr"))
            {
                // Without an explicit style, the inherited CellStyle becomes the cell's style
                // attribute.
                var result = StartTag("td", style ?? CellStyle);
                // Default values stay out of the markup: colspan and rowspan of 1, an empty width,
                // Left alignment (no align) and Top alignment (no valign). The default MiddleLeft
                // therefore yields only valign="middle".
                if (colspan != 1)
                {
                    result.AddAttribute("colspan", colspan.ToString());
                }

                if (rowspan != 1)
                {
                    result.AddAttribute("rowspan", rowspan.ToString());
                }

                if (!string.IsNullOrEmpty(width))
                {
                    result.AddAttribute("width", width);
                }

                if (align.Equals(Alignment.TopCenter) ||
                    align.Equals(Alignment.MiddleCenter) ||
                    align.Equals(Alignment.BottomCenter))
                {
                    result.AddAttribute("align", "center");
                }
                else if (align.Equals(Alignment.TopRight) ||
                         align.Equals(Alignment.MiddleRight) ||
                         align.Equals(Alignment.BottomRight))
                {
                    result.AddAttribute("align", "right");
                }

                if (align.Equals(Alignment.BottomLeft) ||
                    align.Equals(Alignment.BottomCenter) ||
                    align.Equals(Alignment.BottomRight))
                {
                    result.AddAttribute("valign", "bottom");
                }
                else if (align.Equals(Alignment.MiddleLeft) ||
                         align.Equals(Alignment.MiddleCenter) ||
                         align.Equals(Alignment.MiddleRight))
                {
                    result.AddAttribute("valign", "middle");
                }

                // The colour is compared upper-cased, so the default is skipped whatever its
                // letter case.
                if (!color.ToUpper().Equals("#FFFFFF00")) // White transparent not allowed
                {
                    result.AddAttribute("bgcolor", color);
                }

                return result;
            }

            throw new Exception("StartCell() Exception");
        }

        public HTMLBuilder EndCell()
        {
            if (TagName.Equals("td"))
            {
                return EndTag();
            }

            throw new Exception("EndCell() Exception");
        }

        public HTMLBuilder AddImage(string FileName, string Width, string Height)
        {
            // FileName serves as both src and alt. An empty Height or Width is left out.
            body.AppendFormat("<img src=\"{0}\" alt=\"{0}\"", FileName);
            if (!Height.Equals(""))
            {
                body.AppendFormat(" height=\"{0}\"", Height);
            }

            if (!Width.Equals(""))
            {
                body.AppendFormat(" width=\"{0}\"", Width);
            }

            body.Append(">");
            return this;
        }

        public override string ToString()
        {
            var result = new StringBuilder();

            // A root builder has no tag name and skips the opening tag and style.
            if (!string.IsNullOrEmpty(TagName))
            {
                result.AppendFormat("<{0}", TagName);
                if (DefaultStyle != null)
                {
                    result.Append(" style=\"");
                    foreach (var key in DefaultStyle.Keys)
                    {
                        result.AppendFormat("{0}:{1};", key, DefaultStyle[key]);
                    }

                    result.Append("\"");
                }
            }

            if (_attributes.Count > 0)
            {
                result.Append(" ");
                // String values are quoted and other values use ToString unquoted: an int 2 gives
                // colspan=2, while the string "2" gives colspan="2".
                result.Append(string.Join(" ", _attributes.Select(kvp => string.Format(
                    "{0}={1}",
                    kvp.Key,
                    kvp.Value!.GetType().Equals(typeof(string))
                        ? "\"" + kvp.Value?.ToString() + "\""
                        : kvp.Value!.ToString())).ToArray()));
            }

            // An element with content is closed with an end tag. Without content it becomes
            // self-closing, so an empty cell renders as "<td/>", with any attributes before the
            // slash.
            if (body.Length > 0)
            {
                if (!string.IsNullOrEmpty(TagName) || _attributes.Count > 0)
                {
                    result.Append(">");
                }

                result.Append(body.ToString());
                if (!string.IsNullOrEmpty(TagName))
                {
                    result.AppendFormat("</{0}>", TagName);
                }
            }
            else if (!string.IsNullOrEmpty(TagName))
            {
                result.Append("/>");
            }

            return result.ToString();
        }
    }
}
