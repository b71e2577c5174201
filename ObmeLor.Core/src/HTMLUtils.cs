/*
 * Converts between plain text and a simple paragraph-based HTML form. TextToHtml wraps each line
 * in a p element unless the input already contains "<html>", then makes sure there is a head with
 * a zero-margin p rule and a utf-8 charset meta. HtmlToText goes the other way. It turns span
 * styles into i, u and b tags, cleans background and font declarations, and flattens lists and
 * margin indents into &nbsp; prefixes. It then strips the p tags from the body so each paragraph
 * ends with CRLF.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace ObmeLor.Core
{
    public static class HTMLUtils
    {
        /// <summary>
        /// One indent level, shared by list flattening and margin indents, so a nested list level
        /// and 48px of margin come out the same.
        /// </summary>
        private const string IndentSpaces = "&nbsp;&nbsp;&nbsp;&nbsp;";
        
        public static string TextToHtml(string text)
        {
            var html = text;
            // A literal, case-sensitive substring test: input with "<HTML>" or "<html lang=...>"
            // does not match and is wrapped as plain text.
            if (!html.Contains("<html>"))
            {
                // Each line becomes its own paragraph. A blank or whitespace-only line becomes
                // "&nbsp;" so the empty paragraph still takes up a line, and blank paragraphs at
                // the end are trimmed off.
                var lines = html.Split("\n").Select(l => $"<p>{(string.IsNullOrWhiteSpace(l) ? "&nbsp;" : l)}</p>").ToList();
                while (string.Equals(lines.LastOrDefault(), "<p>&nbsp;</p>")) lines.RemoveAt(lines.Count - 1);
                html = $"<html><body>{string.Join("\n", lines)}</body></html>";
            }

            var doc = new HtmlDocument();
            doc.LoadHtml(html);

            HtmlNode head = null;
            var parent = doc.DocumentNode.SelectSingleNode("//html");
            if (!parent.ChildNodes.Any(x => string.Equals(x.Name, "head", StringComparison.CurrentCultureIgnoreCase)))
            {
                head = doc.CreateElement("head");
                parent.PrependChild(head);
            }
            
            // The head is reselected here, so a head just created and one already present both go
            // through the same style and meta steps.
            head = doc.DocumentNode.SelectSingleNode("//head");
            if (head != null)
            {
                HtmlNode style = null;
                if (!head.ChildNodes.Any(x => string.Equals(x.Name, "style", StringComparison.CurrentCultureIgnoreCase)))
                {
                    style = doc.CreateElement("style");
                    head.PrependChild(style);
                }
                else
                {
                    style = head.ChildNodes["style"];
                }

                // Any existing style content is replaced, leaving only a rule that removes p
                // margins, so consecutive paragraphs render as consecutive lines.
                style.InnerHtml = "p { margin: 0px 0px 0px 0px; }";
                
                if (!head.ChildNodes.Any(x => string.Equals(x.Name, "meta", StringComparison.CurrentCultureIgnoreCase) && x.Attributes.Contains("charset")))
                {
                    var meta = doc.CreateElement("meta");
                    meta.SetAttributeValue("charset", "utf-8");
                    // The meta is prepended after the style, so it ends up as the first child of
                    // head.
                    head.PrependChild(meta);
                }
            }

            return doc.DocumentNode.OuterHtml;
        }
        
        public static string HtmlToText(string html, Func<string, bool> isFontAvailable = null)
        {
            // Source newlines must be stripped before "</p>" is replaced; otherwise the CRLF added
            // for each paragraph would be removed again.
            var conversions = new Dictionary<string, string>()
                {
                    { "\n", "" },
                    { "\r", "" },
                    { "<p[^>]*>", "" },
                    { "</p[^>]*>", "\r\n" }
                };

            var doc = new HtmlDocument();
            doc.LoadHtml(html);
            
            // Each pass walks spans only; for example <span
            // style="font-style:italic;color:red">x</span> becomes <i><span
            // style="color:red">x</span></i>.
            ProcessNode(doc.DocumentNode, n => ReplaceAttribute(n, "font-style", "italic", "i"));
            ProcessNode(doc.DocumentNode, n => ReplaceAttribute(n, "text-decoration", "underline", "u"));
            ProcessNode(doc.DocumentNode, n => ReplaceAttribute(n, "font-weight", "bold", "b"));
            // Background declarations with the value NoColor are dropped before the rename, so
            // only real colours become background-color.
            ProcessNode(doc.DocumentNode, n => DropStyle(n, "background", "NoColor"));
            ProcessNode(doc.DocumentNode, n => RenameStyle(n, "background", "background-color"));
            
            if (isFontAvailable != null)
                ProcessNode(doc.DocumentNode, n => DropUnavailableFont(n, isFontAvailable));
            
            // Lists are flattened first so FlattenIndents also sees the paragraphs moved out of
            // list items.
            FlattenLists(doc);
            FlattenIndents(doc);

            var body = doc.DocumentNode.SelectSingleNode("//body");
            // Without a body, the input is returned as given and none of the rewrites above are
            // kept.
            if (body == null)
                return html;

            var text = body.InnerHtml;
            foreach (var condition in conversions.Keys)
            {
                text = Regex.Replace(text, condition, conversions[condition]);
            }
            
            var lines = text.Split("\r\n").ToList();
            // Trailing blank lines are trimmed; a "&nbsp;" paragraph is not whitespace to this
            // test and stays.
            while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines.LastOrDefault()))
            {
                lines.RemoveAt(lines.Count - 1);
            }
            
            return string.Join("\r\n", lines);
        }

        /// <summary>
        /// The action runs before the children are enumerated, so the content a span rewrite wraps
        /// into a new tag is still visited.
        /// </summary>
        private static void ProcessNode(HtmlNode node, Action<HtmlNode> action)
        {
            if (node.Name.ToLower() == "span")
                action(node);
            
            foreach (var child in node.ChildNodes)
                ProcessNode(child, action);
        }

        private static void FlattenLists(HtmlDocument doc)
        {
            // Only lists with no nested list are selected, so the innermost lists are flattened
            // first. Depth then counts the enclosing lists that are still present. For example, a
            // list inside one other list gets depth 1, which is four &nbsp;.
            const string lists = "//ul[not(.//ul) and not(.//ol)] | //ol[not(.//ul) and not(.//ol)]";
            HtmlNode list;
            // Each pass removes one list, so an enclosing list becomes innermost on a later pass
            // and the loop ends when no list is left.
            while ((list = doc.DocumentNode.SelectSingleNode(lists)) != null)
            {
                var ordered = string.Equals(list.Name, "ol", StringComparison.CurrentCultureIgnoreCase);
                var count = 1;
                // Only ol honours start; an unparsable value leaves numbering at 1, while
                // start="3" yields 3., 4., and so on.
                if (ordered && list.Attributes.Contains("start") && int.TryParse(list.Attributes["start"].Value.Trim(), out var start))
                {
                    count = start;
                }
                var depth = Depth(list);
                var nodes = new List<HtmlNode>();
                foreach (var item in list.ChildNodes.Where(x=>string.Equals(x.Name, "li", StringComparison.CurrentCultureIgnoreCase)).ToList())
                {
                    // Direct p children are moved after the item's bullet line. A nested list
                    // already flattened inside this li has become such p children, so its lines
                    // follow the parent item's line with their own indent.
                    var paragraphs = item.ChildNodes.Where(x=>string.Equals(x.Name, "p", StringComparison.CurrentCultureIgnoreCase)).ToList();
                    foreach (var paragraph in paragraphs) paragraph.Remove();
                    var node = doc.CreateElement("p");
                    var bullet = !ordered ? $"•" : $"{count++}.";
                    node.InnerHtml = $"{Repeat(IndentSpaces, depth)}{bullet}&nbsp;{item.InnerHtml}";
                    nodes.Add(node);
                    nodes.AddRange(paragraphs);
                }

                var parent = list.ParentNode;
                foreach (var node in nodes)
                  parent.InsertBefore(node, list);
                parent.RemoveChild(list);
            }
        }

        private static int Depth(HtmlNode list)
        {
            // Only ul and ol ancestors count; other containers do not add depth.
            return list.Ancestors().Count(x =>string.Equals(x.Name, "ul", StringComparison.CurrentCultureIgnoreCase) || string.Equals(x.Name, "ol", StringComparison.CurrentCultureIgnoreCase));
        }
        
        private static void FlattenIndents(HtmlDocument doc)
        {
            var paragraphs = doc.DocumentNode.SelectNodes("//p");
            if (paragraphs == null)
                return;

            foreach (var paragraph in paragraphs.ToList())
            {
                string style = paragraph.Attributes.Contains("style") ? paragraph.Attributes["style"].Value : null;
                if (string.IsNullOrWhiteSpace(style)) continue;

                // Takes the fourth (left) value of a four-value margin shorthand given in px, and
                // otherwise falls back to margin-left.
                Match match = Regex.Match(style, "(?<![-\\w])margin\\s*:\\s*[\\d.]+px\\s+[\\d.]+px\\s+[\\d.]+px\\s+(?<px>[\\d.]+)px");
                if (!match.Success)
                    match = Regex.Match(style, "(?<![-\\w])margin-left\\s*:\\s*(?<px>[\\d.]+)px");
                if (match.Success && double.TryParse(match.Groups["px"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var indent))
                {
                    // One level per 48px, with Math.Round rounding halves to even: 96px gives 2,
                    // 20px gives 0 (no indent), 72px gives 2 and 120px gives 2.
                    var depth = (int)Math.Round(indent / 48.0);
                    if (depth > 0)
                    {
                        paragraph.InnerHtml = $"{Repeat(IndentSpaces, depth)}{paragraph.InnerHtml}";
                    }
                }
            }
        }

        private static string Repeat(string value, int count)
        {
            return count <= 0 ? "" : string.Concat(Enumerable.Repeat(value, count));
        }

        /// <summary>
        /// Erase a single CSS declaration (<c>property: value</c>, plus any trailing
        /// <c>;</c> and spaces) from a node's <c>style</c> attribute, leaving the
        /// remaining rules intact.
        /// </summary>
        private static void DropStyle(HtmlNode node, string property, string value)
        {
            HtmlAttribute styleAttribute = node.Attributes.Contains("style") ? node.Attributes["style"] : null;
            if (styleAttribute == null) return;

            // The lookbehind stops a match inside a longer name such as x-background. Because a
            // colon must follow the name, background-color is not touched either.
            styleAttribute.Value = Regex.Replace(styleAttribute.Value,
                $@"(?<![-\w]){Regex.Escape(property)}\s*:\s*{Regex.Escape(value)}\s*;?", "", RegexOptions.IgnoreCase);
            // An attribute left empty is removed rather than kept as style="".
            if (string.IsNullOrWhiteSpace(styleAttribute.Value))
                node.Attributes.Remove("style");
        }

        /// <summary>
        /// Rename the property name of an existing CSS declaration in a node's
        /// <c>style</c> attribute, leaving its value untouched.
        /// </summary>
        private static void RenameStyle(HtmlNode node, string from, string to)
        {
            HtmlAttribute styleAttribute = node.Attributes.Contains("style") ? node.Attributes["style"] : null;
            if (styleAttribute == null) return;

            // Every occurrence is renamed, case-sensitively; background-color is untouched because
            // the name must be followed by a colon.
            styleAttribute.Value = Regex.Replace(styleAttribute.Value,
                @"(?<![-\w])" + Regex.Escape(from) + @"\s*:", to + ":");
        }

        /// <summary>
        /// Remove a node's <c>font-family</c> declaration when the named font isn't
        /// available (or no font is named), leaving the text at the default font.
        ///
        /// <paramref name="isFontAvailable"/> is a caller-supplied check so this
        /// layer stays independent of any particular font/UI framework.
        /// </summary>
        private static void DropUnavailableFont(HtmlNode node, Func<string, bool> isFontAvailable)
        {
            HtmlAttribute styleAttribute = node.Attributes.Contains("style") ? node.Attributes["style"] : null;
            if (styleAttribute == null) return;

            var match = Regex.Match(styleAttribute.Value, @"(?<![-\w])font-family\s*:\s*(?<font>[^;]*);?");
            if (!match.Success) return;

            // Only surrounding quotes are trimmed, so a list such as Arial, sans-serif is passed
            // to the check as one string.
            var font = match.Groups["font"].Value.Trim().Trim('\'', '"');
            if (!string.IsNullOrWhiteSpace(font) && isFontAvailable(font)) return;

            // Only the first font-family declaration and its semicolon are removed.
            styleAttribute.Value = styleAttribute.Value.Remove(match.Index, match.Length);
            if (string.IsNullOrWhiteSpace(styleAttribute.Value))
                node.Attributes.Remove("style");
        }
        
        private static void ReplaceAttribute(HtmlNode node, string attribute, string value, string tag)
        {
            // The pattern is used as a regex without escaping and matches only the exact form with
            // no spaces and a trailing semicolon, so "font-style: italic" is left alone.
            string condition = attribute + ":" + value + ";";
            HtmlAttribute style = node.Attributes.Contains("style") ? node.Attributes["style"] : null;
            if (style != null)
            {
                var original = style.Value;
                style.Value = Regex.Replace(style.Value, condition, "");
                if (!string.Equals(style.Value, original))
                {
                    if (string.IsNullOrWhiteSpace(style.Value))
                    {
                        node.Attributes.Remove("style");
                    }

                    if (!string.IsNullOrWhiteSpace(tag))
                    {
                        // OuterHtml is read after the matched declaration is removed. The span,
                        // with any remaining declarations, therefore becomes the child of the
                        // renamed node, which loses all its attributes.
                        var content = node.OuterHtml;
                        node.Name = tag;
                        node.Attributes.RemoveAll();
                        node.InnerHtml = content;
                    }
                }
            }
        }
    }
}
