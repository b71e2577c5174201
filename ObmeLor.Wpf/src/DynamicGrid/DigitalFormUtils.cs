/*
 * Turns the first sheet of a spreadsheet into a digital-form layout, and turns a stored layout
 * into a FastReport report. LoadLayout collects sheet cells through GetCells, which folds merged
 * ranges into one spanned top-left cell. It drops zero-width columns with DeleteColumn, then sorts
 * each remaining cell by its trimmed text into a header ({...}), a field ([...]) or a label, with
 * CreateStyle copying the cell formatting. GenerateReport builds an A4 page holding one data band,
 * a company heading and a table filled from the layout elements. It sizes the table's columns and
 * rows only after every element is placed, because field cells can rewrite row heights.
 * GetDataModel picks a form's report data model by matching entity form types, and caches the
 * scanned type list in a static field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FastReport;
using ObmeLor.Core;
using FastReport.Table;
using FastReport.Utils;
using ObmeLor.WPF;
using System.Text.RegularExpressions;
using System.Drawing;
using FastReport.Data;

namespace ObmeLor.DynamicGrid
{
    public static class DigitalFormUtils
    {
        /// <summary>
        /// Working copy of one sheet cell. Row and Column are sheet indices. The spans start at 1,
        /// are widened for merged ranges and are shrunk by DeleteColumn. InnerCell keeps the source
        /// cell so its style can be read later.
        /// </summary>
        private class Cell
        {
            public string Content { get; set; }
            public int Row { get; set; }
            public int Column { get; set; }
            public int RowSpan { get; set; } = 1;
            public int ColumnSpan { get; set; } = 1;

            public Scripting.ICell InnerCell { get; set; }

            public Cell(int row, int column, string content, Scripting.ICell cell)
            {
                Row = row;
                Column = column;
                Content = content;
                InnerCell = cell;
            }
        }

        /// <summary>
        /// Filled on the first GetDataModel call and reused by every later call.
        /// </summary>
        private static List<Type>? _entityForms;

        /// <summary>
        /// Removes one sheet column from the list in place. Cells covering that column lose one
        /// from their span, and cells wholly to its right move one column left. For example,
        /// deleting column 3 turns a cell at column 2 with span 2 into span 1, and moves a cell at
        /// column 5 to column 4. A single-column cell at column 3 drops to span 0 and is removed.
        /// </summary>
        private static void DeleteColumn(List<Cell> cells, int column)
        {
            foreach (var cell in cells)
            {
                // True when the column lies within the cell's range, Column to
                // Column+ColumnSpan-1.
                if (cell.Column <= column && cell.Column + cell.ColumnSpan - 1 >= column)
                    cell.ColumnSpan--;
                else if (cell.Column > column)
                    cell.Column--;
            }

            // Cells whose span fell to 0 or below are removed from the list.
            cells.RemoveAll(x => x.ColumnSpan <= 0);
        }

        /// <summary>
        /// Keys cells by row, then by column, so that merged ranges can find and remove covered
        /// positions before the dictionary is flattened into a list. Rows that are null, or that
        /// report a negative FirstColumn, are skipped.
        /// </summary>
        private static List<Cell> GetCells(Scripting.ISheet sheet)
        {
            Dictionary<int, Dictionary<int, Cell>> cells = new();
            for (int i = sheet.FirstRow; i <= sheet.LastRow; i++)
            {
                var row = sheet.GetRow(i);
                if (row != null && row.FirstColumn >= 0)
                {
                    Dictionary<int, Cell> rows = new();
                    for (int j = row.FirstColumn; j <= row.LastColumn; j++)
                    {
                        var cell = row.GetCell(j);
                        if (cell != null)
                        {
                            // The text value is read here. The source cell is kept so that
                            // LoadLayout can later read its style.
                            rows.Add(j, new Cell(i, j, cell.GetValue(), cell));
                        }
                    }

                    // A row with no non-null cells is still stored, as an empty dictionary, and
                    // adds nothing to the result.
                    cells.Add(i, rows);
                }
            }

            //Handle cell merges
            foreach (var merged in sheet.GetMergedCells())
            {
                //Clear values from non-top-left merged cells
                for (int i = merged.FirstRow; i <= merged.LastRow; i++)
                {
                    if (cells.TryGetValue(i, out var columns))
                    {
                        for (int j = merged.FirstColumn; j <= merged.LastColumn; j++)
                        {
                            // Both offsets are non-negative, so their sum is zero only at the
                            // top-left position. For a merge of rows 2-3 and columns 1-2, this
                            // keeps (2,1) and removes (2,2), (3,1) and (3,2).
                            if (i - merged.FirstRow + (j - merged.FirstColumn) != 0)
                            {
                                columns.Remove(j);
                            }
                        }

                        // Drops rows that the merge left empty, so later lookups and the flattened
                        // list skip them.
                        if (columns.Count == 0)
                            cells.Remove(i);
                    }
                }


                // Spans are set only when the top-left cell exists. A merge whose top-left cell is
                // absent leaves no element at all.
                if (cells.TryGetValue(merged.FirstRow, out var topLeftRow) &&
                    topLeftRow.TryGetValue(merged.FirstColumn, out var topLeftCell))
                {
                    topLeftCell.RowSpan = merged.LastRow - merged.FirstRow + 1;
                    topLeftCell.ColumnSpan = merged.LastColumn - merged.FirstColumn + 1;
                }
            }
            
            // The order of the list follows dictionary enumeration. Callers use only each cell's
            // own Row and Column, not its position in the list.
            var result = new List<Cell>();
            foreach (var row in cells.Values)
            {
                foreach (var cell in row.Values)
                {
                    result.Add(cell);
                }
            }

            return result;
        }
        /// <summary>
        /// Reads only sheet 0. Builds one column width per kept column, one "Auto" height per row,
        /// and one element per cell that is non-blank or coloured. Element positions are 1-based,
        /// counted from the topmost row and leftmost column that any cell occupies.
        /// </summary>
        public static DFLayout LoadLayout(Scripting.ISpreadsheet spreadsheet)
        {
            var sheet = spreadsheet.GetSheet(0);

            var cells = GetCells(sheet);



            // The bounds start at opposite extremes, so the first cell sets them. With no cells,
            // firstColumn stays int.MaxValue and lastColumn stays 0, so both grid loops below run
            // zero times.
            int firstRow = int.MaxValue,
                lastRow = 0,
                firstColumn = int.MaxValue,
                lastColumn = 0;

            foreach (var cell in cells)
            {
                firstColumn = Math.Min(cell.Column, firstColumn);
                // Spans extend the bounds: a cell at column 4 with span 3 pushes lastColumn to 6.
                lastColumn = Math.Max(cell.Column + cell.ColumnSpan - 1, lastColumn);
                firstRow = Math.Min(cell.Row, firstRow);
                lastRow = Math.Max(cell.Row + cell.RowSpan - 1, lastRow);
            }


            var result = new DFLayout();

            var widths = new Dictionary<int, float>();
            var removed = 0;

            for (int i = firstColumn; i <= lastColumn; i++)
            {
                var width = sheet.GetColumnWidth(i);
                
                
                // A width of float.MinValue gets the default star weight 10*. Any positive width
                // becomes its own star weight, so kept columns share the page in proportion to
                // their sheet widths.
                if (width == float.MinValue)
                {
                    result.ColumnWidths.Add("10*");
                }
                else if (width <= 0)
                {
                    // The column passed is firstColumn plus the number of columns kept so far.
                    // That is the hidden column's index after earlier deletions have shifted cells
                    // left. Example: firstColumn 2, with columns 3 and 4 both zero width. At i=3
                    // the count is 1, so column 3 is deleted and old column 4 moves to 3. At i=4
                    // the count is still 1, so column 3 is deleted again, which is the old column
                    // 4.
                    DeleteColumn(cells, firstColumn + result.ColumnWidths.Count);
                }
                else
                {
                    result.ColumnWidths.Add($"{width}*");
                }
                
            }

            for (int i = firstRow; i <= lastRow; i++)
            {
                result.RowHeights.Add("Auto");
            }


            foreach (var cell in cells)
            {
                

                var style = cell.InnerCell.GetStyle();
                // A cell with blank text but a non-empty Foreground colour in its style is still
                // kept, and becomes a label with an empty caption.
                if (!string.IsNullOrWhiteSpace(cell.Content) || style.Foreground != Color.Empty)
                {
                    DFLayoutControl? item = null;
                    var content = cell.Content?.Trim() ?? "";
                    var headerMatch = HeaderRegex.Match(content);
                    var variableMatch = VariableRegex.Match(content);
                    // Headers are tested before fields. "{Title:collapsed}" yields a collapsed
                    // header, and the word is matched case-insensitively through ToUpper. Any
                    // other suffix leaves the header expanded.
                    if (headerMatch.Success)
                    {
                        var headerGroup = headerMatch.Groups["HEADER"];
                        var collapsedGroup = headerMatch.Groups["COLLAPSED"];
                        var header = new DFLayoutHeader()
                        {
                            Header = headerGroup.Value,
                            Collapsed = collapsedGroup.Success && collapsedGroup.Value.ToUpper() == "COLLAPSED"
                        };
                        header.Style.Synchronise(CreateStyle(style));
                        item = header;
                    }
                    else if (variableMatch.Success)
                    {
                        var varGroup = variableMatch.Groups["VAR"];
                        var typeGroup = variableMatch.Groups["TYPE"];
                        var propertiesGroup = variableMatch.Groups["PROPERTIES"];
                        // The type segment is resolved by DFUtils.GetFieldType. A missing segment,
                        // or a null result, falls back to a string field, so "[Notes]" becomes a
                        // string field named Notes.
                        Type? fieldType = null;
                        if (typeGroup.Success)
                        {
                            fieldType = DFUtils.GetFieldType(typeGroup.Value);
                        }

                        if (fieldType == null)
                            fieldType = typeof(DFLayoutStringField);


                        // The resolved type is created through its parameterless constructor and
                        // used as a DFLayoutField.
                        var field = (Activator.CreateInstance(fieldType) as DFLayoutField)!;
                        field.Name = varGroup.Value;

                        // The third segment is the options text for option fields. For string
                        // fields, its mere presence causes wrapping to be copied from the cell
                        // style. Without it, string fields keep their default wrapping.
                        if (propertiesGroup.Success)
                        {
                            if (field is DFLayoutOptionField optionField)
                            {
                                optionField.Properties.Options = propertiesGroup.Value;
                            }

                            if (field is DFLayoutStringField stringField)
                            {
                                stringField.Properties.TextWrapping = style.WrapText;
                            }
                        }

                        item = field;
                    }
                    else
                    {
                        // Any other text becomes a label whose caption is the trimmed content.
                        var label = new DFLayoutLabel()
                        {
                            Caption = content
                        };
                        label.Style.Synchronise(CreateStyle(style));
                        item = label;
                    }
                    if (item != null)
                    {
                        // Converts sheet indices to 1-based layout positions. With firstRow 3, a
                        // cell on sheet row 5 gets Row 3. Column uses the index after any
                        // hidden-column shifts.
                        item.Row = cell.Row - firstRow + 1;
                        item.Column = cell.Column - firstColumn + 1 - removed;
                        item.RowSpan = cell.RowSpan;
                        item.ColumnSpan = cell.ColumnSpan;
                        result.Elements.Add(item);
                    }
                        
                    
                }
            }



            return result;
        }

        /// <summary>
        /// A null style gives a default text style. Accounting underlines collapse to plain single
        /// or double. Unmatched alignments default to left horizontally and centre vertically.
        /// </summary>
        private static DFLayoutTextStyle CreateStyle(Scripting.ICellStyle? style)
        {
            if (style == null)
                return new DFLayoutTextStyle();

            
            return new DFLayoutTextStyle()
            {
                FontSize = style.Font.FontSize,
                IsItalic = style.Font.Italic,
                IsBold = style.Font.Bold,
                Underline = style.Font.Underline switch
                {
                    Scripting.UnderlineType.None => UnderlineType.None,
                    Scripting.UnderlineType.Single => UnderlineType.Single,
                    Scripting.UnderlineType.Double => UnderlineType.Double,
                    Scripting.UnderlineType.SingleAccounting => UnderlineType.Single,
                    Scripting.UnderlineType.DoubleAccounting => UnderlineType.Double,
                    _ => UnderlineType.None
                },

                BackgroundColour = style.Background,
                ForegroundColour = style.Font.Colour,
                HorizontalTextAlignment = style.HorizontalAlignment switch
                {
                    Scripting.CellAlignment.Left => DFLayoutAlignment.Left,
                    Scripting.CellAlignment.Centre => DFLayoutAlignment.Centre,
                    Scripting.CellAlignment.Right => DFLayoutAlignment.Right,
                    Scripting.CellAlignment.Justify => DFLayoutAlignment.Justify,
                    _ => DFLayoutAlignment.Left
                },
                VerticalTextAlignment = style.VerticalAlignment switch
                {
                    Scripting.CellAlignment.Top => DFLayoutAlignment.Top,
                    Scripting.CellAlignment.Centre => DFLayoutAlignment.Centre,
                    Scripting.CellAlignment.Bottom => DFLayoutAlignment.Bottom,
                    Scripting.CellAlignment.Justify => DFLayoutAlignment.Justify,
                    _ => DFLayoutAlignment.Centre
                },
                TextWrapping = style.WrapText
            };
        }

        /// <summary>
        /// Returns the name unchanged when the set lacks it. Otherwise it tries name0, name1 and so
        /// on, and returns the first variant not in the set.
        /// </summary>
        private static string ElementName(HashSet<string> names, string name)
        {
            int i = 0;
            if (names.Contains(name))
            {
                string newName;
                do
                {
                    newName = $"{name}{i}";
                    i++;
                } while (names.Contains(newName));
                name = newName;
            }
            return name;
        }

        /// <summary>
        /// Builds the report from the stored layout text and the data model. Sizes are in
        /// FastReport units, converted from millimetres through Units.Millimeters.
        /// </summary>
        public static Report GenerateReport(DigitalFormLayout layout, DataModel model)
        {
            Report report = ObmeLor.Wpf.Reports.ReportUtils.SetupReport(null, model, true);

            var layoutManager = new DFLayout();

            // Parses the stored layout into rows, columns and elements. Its RowHeights list is
            // edited in place below for image rows.
            layoutManager.LoadLayout(layout.Layout);
            

            var page = new ReportPage()
            {
                Name = "Page1",
                PaperWidth = 210,
                PaperHeight = 297,
                Landscape = false,
                LeftMargin = 10,
                TopMargin = 10,
                RightMargin = 10,
                BottomMargin = 10
            };

            report.Pages.Add(page);


            var source = (report.GetDataSource("Form_Data"));

            
            // The band covers the printable area, 190 by 277 mm. It prints even when the source
            // has no rows, and it starts a new page for each record.
            var dataBand = new DataBand()
            {
                Name = "Data1",
                Height = Units.Millimeters * (page.PaperHeight - (page.TopMargin + page.BottomMargin)),
                Width = Units.Millimeters * (page.PaperWidth - (page.LeftMargin + page.RightMargin)),
                PrintIfDatasourceEmpty = true,
                DataSource = source,
                StartNewPage = true
            };

            page.AddChild(dataBand);


            // The heading takes the top 20 mm: the logo sits top-left, and the company name and
            // address sit right-aligned in a 90 mm box flush with the band's right edge.
            var logo = new PictureObject()
            {
                Height = 20 * Units.Millimeters,
                Width = 30 * Units.Millimeters,
                DataColumn = "CompanyLogo.Data"
            };
            dataBand.AddChild(logo);

            var companyNameLabel = new TextObject()
            {
                Left = dataBand.Width - 90 * Units.Millimeters,
                Width = 90 * Units.Millimeters,
                Height = 5 * Units.Millimeters,
                Text = "[CompanyInformation.CompanyName]",
                HorzAlign = HorzAlign.Right,
                VertAlign = VertAlign.Center,
                Font = new Font("Arial", 12, FontStyle.Bold)
            };
            dataBand.AddChild(companyNameLabel);

            var companyInfoLabel = new TextObject()
            {
                Left = dataBand.Width - 90 * Units.Millimeters,
                Width = 90 * Units.Millimeters,
                Height = 15 * Units.Millimeters,
                Top = 5 * Units.Millimeters,
                Text = "[CompanyInformation.PostalAddress_Street]\n[CompanyInformation.PostalAddress_City] [CompanyInformation.PostalAddress_PostCode]",
                HorzAlign = HorzAlign.Right,
                VertAlign = VertAlign.Top,
                Font = new Font("Arial", 12)
            };
            dataBand.AddChild(companyInfoLabel);


            // Takes the T of the IDataModel<T> interface the model implements, and keeps the last
            // dot-separated part of its EntityName. That part builds the data expression for the
            // form number in the heading.
            var modelType = model.GetType().GetInterfaces()
                .FirstOrDefault(x => x.IsConstructedGenericType && x.GetGenericTypeDefinition() == typeof(IDataModel<>))
                ?.GetGenericArguments().FirstOrDefault()?.EntityName().Split('.').Last();

            // The bracketed part is a FastReport data expression filled at print time. The form
            // description is appended as literal text.
            var headerLabel = new TextObject()
            {
                Top = 23 * Units.Millimeters,
                Width = dataBand.Width,
                Height = 6 * Units.Millimeters,
                Text = "[Form_Data." + modelType + ".Number] - " + layout.Form.Description,
                HorzAlign = HorzAlign.Center,
                VertAlign = VertAlign.Center,
                Font = new Font("Arial", 14, FontStyle.Bold),
            };
            dataBand.AddChild(headerLabel);


            var names = new HashSet<string>();

            // One table column and one table row per layout entry. Their sizes are assigned only
            // after all elements are placed.
            var table = new TableObject()
            {
                Name = "FormTable",
                ColumnCount = layoutManager.ColumnWidths.Count,
                RowCount = layoutManager.RowHeights.Count,
                Top = 32 * Units.Millimeters
            };
            dataBand.AddChild(table);


            foreach (var item in layoutManager.Elements)
            {
                // Layout positions are 1-based while table indices are 0-based. An element whose
                // span would run past the table edge is skipped entirely.
                if (item.Row >= 1 && item.Row + item.RowSpan - 1 <= table.RowCount
                    && item.Column >= 1 && item.Column + item.ColumnSpan - 1 <= table.ColumnCount)
                {

                    if (table.Rows[item.Row - 1].ChildObjects[item.Column - 1] is not TableCell cell)
                        continue;
                    cell.Border.Lines = BorderLines.All;
                    cell.ColSpan = item.ColumnSpan;
                    cell.RowSpan = item.RowSpan;

                    if (item is DFLayoutField field)
                    {
                        float height = 0;

                        // Keeps only ASCII letters, digits and underscore from the field name, so
                        // "Start Date" becomes "Cell_StartDate". ElementName then appends a number
                        // if the set already holds that name.
                        cell.Name = ElementName(names, "Cell_" + new string(field.Name.Where(static c => "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_0123456789".Contains(c)).ToArray()));

                        var dataColumn = "Form_Data." + field.Name;

                        // Image and signature fields get a picture object bound to the column and
                        // claim a row height of 40. Every other field prints the column value as
                        // 10 pt italic navy text.
                        if (field is DFLayoutEmbeddedImage || field is DFLayoutSignaturePad)
                        {
                            var picture = new PictureObject();
                            picture.DataColumn = dataColumn;
                            cell.AddChild(picture);
                            height = 40;
                        }
                        else if (field is DFLayoutMultiImage)
                        {
                            var picture = new ObmeLor.Wpf.Reports.CustomObjects.MultiImageObject() { DataColumn = dataColumn };
                            cell.AddChild(picture);
                            height = 40;
                        }
                        else if (field is DFLayoutMultiSignaturePad)
                        {
                            var picture = new ObmeLor.Wpf.Reports.CustomObjects.MultiSignatureObject() { DataColumn = dataColumn };
                            cell.AddChild(picture);
                            height = 40;
                        }
                        else
                        {
                            cell.Text = "[" + dataColumn + "]";
                            cell.Font = new Font(cell.Font.FontFamily, 10, FontStyle.Italic);
                            cell.TextColor = Color.Navy;
                            cell.HorzAlign = HorzAlign.Left;
                            cell.VertAlign = VertAlign.Center;

                            if (field is DFLayoutStringField stringfield)
                            {
                                cell.WordWrap = stringfield.Properties.TextWrapping;
                            }
                        }

                        // Only a row still marked "Auto" is changed, so the first image in a row
                        // decides it. ProcessRowHeights later turns "40" into 40/1.5 ≈ 26.7 report
                        // units, against 25 for rows left at Auto.
                        if (height > 0 && layoutManager.RowHeights[item.Row - 1] == "Auto")
                        {
                            layoutManager.RowHeights[item.Row - 1] = height.ToString();
                        }
                    }
                    else if (item is DFLayoutLabel field2)
                    {
                        // Labels with no background colour get WhiteSmoke before the style is
                        // applied.
                        if (field2.Style.BackgroundColour == Color.Empty)
                            field2.Style.BackgroundColour = Color.WhiteSmoke;

                        // The label's text is taken from the element's Description.
                        cell.Text = field2.Description;
                        cell.Name = ElementName(names, "Label_" + item.Row + "_" + item.Column);

                        ApplyStyle(cell, field2.Style);
                        
                    }
                    else if (item is DFLayoutHeader header)
                    {
                        cell.Name = ElementName(names, "Header_" + item.Row + "_" + item.Column);

                        cell.Text = header.Header;
                        ApplyStyle(cell, header.Style);
                    }
                }
                
            }


            // Sizing runs after the element loop because field cells may have changed entries in
            // RowHeights.
            ProcessColumnWidths(dataBand.Width, layoutManager.ColumnWidths, table.Columns);
            ProcessRowHeights(dataBand.Height, layoutManager.RowHeights, table.Rows);
            return report;
        }

        /// <summary>
        /// Empty colours leave the cell's current fill and text colour. Every underline kind
        /// becomes the single Underline flag. A font size of 0 falls back to 10. Vertical Justify
        /// is shown as Center.
        /// </summary>
        private static void ApplyStyle(TableCell cell, DFLayoutTextStyle style)
        {
            var backgroundColour = style.BackgroundColour;
            if (backgroundColour != Color.Empty)
            {
                cell.FillColor = backgroundColour;
            }

            var foreColour = style.ForegroundColour;
            if (foreColour != Color.Empty)
            {
                cell.TextColor = foreColour;
            }

            var fontStyle = FontStyle.Regular;
                    
            if (style.IsBold)
                fontStyle |= FontStyle.Bold;
            if (style.IsItalic)
                fontStyle |= FontStyle.Italic;
            if (style.Underline != UnderlineType.None)
                fontStyle |= FontStyle.Underline;

            float fontSize = (float)style.FontSize;

            fontSize = fontSize == 0 ? 10 : fontSize;
                   
            cell.Font = new Font(cell.Font.FontFamily, fontSize, fontStyle);
            cell.HorzAlign = style.HorizontalTextAlignment switch
            {
                DFLayoutAlignment.Left => HorzAlign.Left,
                DFLayoutAlignment.Centre => HorzAlign.Center,
                DFLayoutAlignment.Right => HorzAlign.Right,
                DFLayoutAlignment.Justify => HorzAlign.Justify,
                _ => HorzAlign.Left
            };
            cell.VertAlign = style.VerticalTextAlignment switch
            {
                DFLayoutAlignment.Top => VertAlign.Top,
                DFLayoutAlignment.Centre => VertAlign.Center,
                DFLayoutAlignment.Bottom => VertAlign.Bottom,
                DFLayoutAlignment.Justify => VertAlign.Center,
                _ => VertAlign.Center
            };
            cell.WordWrap = style.TextWrapping;
        }

        /// <summary>
        /// Works in two passes. The first sets fixed rows and sums their height. The second shares
        /// the rest of the band height among star rows by weight. A numeric value is divided by 1.5
        /// and used as report units, and an unparseable value such as "Auto" becomes 25 units.
        /// </summary>
        private static void ProcessRowHeights(float bandheight, List<string> values, TableRowCollection rows)
        {
            float height = 0;

            for (int i = 0; i < values.Count; i++)
            {
                if (!values[i].Contains("*"))
                {
                    if (!float.TryParse(values[i], out var val))
                    {
                        // 25 divided by Units.Millimeters, so that multiplying by
                        // Units.Millimeters below gives exactly 25 units.
                        val = 25 / Units.Millimeters;
                    }
                    else
                    {
                        val /= 1.5f * Units.Millimeters;
                    }
                    rows[i].Height = Units.Millimeters * val;
                    height += Units.Millimeters * val;
                }
            }

            var weights = new Dictionary<int, float>();

            float weight = 0;

            for (int i = 0; i < values.Count; i++)
            {
                if (values[i].Contains('*'))
                {
                    // A bare "*" leaves an empty string, so TryParse fails, sets val to 0, and the
                    // increment makes the weight 1. With "2*" and "*" and 90 units left, the rows
                    // get 60 and 30.
                    if (!float.TryParse(values[i].Replace("*", ""), out var val))
                    {
                        val++;
                    }
                    weights[i] = val;
                    weight += val;
                }
            }


            foreach (var i in weights.Keys)
            {
                rows[i].Height = weights[i] / weight * (bandheight - height);
            }
        }

        /// <summary>
        /// Uses the same two-pass scheme as ProcessRowHeights. Fixed values are millimetres, with
        /// 40 mm when a value can't be parsed, and star columns share the rest of the band width.
        /// Example: a 190 mm band with "10*" and "30*" gives columns of 47.5 mm and 142.5 mm.
        /// </summary>
        private static void ProcessColumnWidths(float bandwidth, List<string> values, TableColumnCollection columns)
        {
            float width = 0;

            for (int i = 0; i < values.Count; i++)
            {
                if (!values[i].Contains("*"))
                {
                    if (!float.TryParse(values[i], out var val))
                    {
                        val = 40;
                    }
                    columns[i].Width = Units.Millimeters * val;
                    width += Units.Millimeters * val;
                }
            }

            var weights = new Dictionary<int, float>();

            float weight = 0;

            for (int i = 0; i < values.Count; i++)
            {
                if (values[i].Contains('*'))
                {
                    if (!float.TryParse(values[i].Replace("*", ""), out var val))
                    {
                        val++;
                    }
                    weights[i] = val;
                    weight += val;
                }
            }


            foreach (var i in weights.Keys)
            {
                columns[i].Width = weights[i] / weight * (bandwidth - width);
            }
        }


        /// <summary>
        /// Matches text wholly in square brackets: a name up to the first colon or bracket, an
        /// optional type, then optional properties that may themselves hold colons.
        /// "[Colour:T:Red:Green]" yields VAR Colour, TYPE T and PROPERTIES Red:Green.
        /// </summary>
        private static Regex VariableRegex = new(@"^\[(?<VAR>[^:\]]+)(?::(?<TYPE>[^:\]]*))?(?::(?<PROPERTIES>[^\]]*))?\]$");

        /// <summary>
        /// Matches text wholly in curly braces: a title without colons, then an optional flag after
        /// the first colon.
        /// </summary>
        private static Regex HeaderRegex = new(@"^{(?<HEADER>[^:}]+)(?::(?<COLLAPSED>[^}]*))?}$");

        /// <summary>
        /// Compares appliesto with the simple Name, without namespace, of the first generic
        /// argument of each form type's BaseEntityForm&lt;,,&gt; ancestor. The first match wins,
        /// and null is returned when none matches. A match yields a DigitalFormReportDataModel over
        /// that form type, built with a None filter and a null second argument, with the variables
        /// copied into an array.
        /// </summary>
        public static DataModel? GetDataModel(string appliesto, IEnumerable<DigitalFormVariable> variables)
        {
            if (_entityForms == null)
            {
                _entityForms = CoreUtils.Entities.Where(x => CoreUtils.IsSubclassOfRawGeneric(x, typeof(BaseEntityForm<,,>))).ToList();
            }

            var entity = _entityForms.FirstOrDefault(x =>
            {
                return CoreUtils.GetSuperclassDefinition(x, typeof(BaseEntityForm<,,>))?.GenericTypeArguments[0].Name == appliesto;
            });

            if (entity != null)
            {
                var result = Activator.CreateInstance(
                    typeof(DigitalFormReportDataModel<>).MakeGenericType(entity),
                    Filter.Create(entity).None(),
                    null
                    ) as DataModel;

                ((result as IDigitalFormReportDataModel)!).Variables = variables.ToArray();

                return result;
            }


            return null;
        }
    }
}
