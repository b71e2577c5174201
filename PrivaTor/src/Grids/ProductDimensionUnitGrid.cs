/*
 * Provides a grid of dimension units with two bulk actions: re-evaluating the unit-size
 * expressions of items linked to the selected units, and rerunning each unit's conversion script
 * over the stock movements that reference it. Init wires the buttons, and SelectItems shows the
 * convert button based on the first selected row. DoBeforeSave records which saved units have an
 * original Format, Formula or Conversion value in two fields, and DoAfterSave acts on them, so for
 * each save that pair must run in that order. Merging is refused unless every flag column agrees
 * across the rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using Selnoto.Classes;
using PRSDimensionUtils;

namespace PrivaTor.Grids
{
    using PRS.Shared;

    public class ProductDimensionUnitGrid : DynamicDataGrid<ProductDimensionUnit>
    {
        /// <summary>
        /// Assigned in Init and read in SelectItems, so SelectItems depends on Init having run
        /// first.
        /// </summary>
        private Button ConvertButton;
        protected override void Init()
        {
            base.Init();

            HiddenColumns.Add(x => x.Code);
            HiddenColumns.Add(x => x.HasQuantity);
            HiddenColumns.Add(x => x.HasLength);
            HiddenColumns.Add(x => x.HasWeight);
            HiddenColumns.Add(x => x.HasWidth);
            HiddenColumns.Add(x => x.HasHeight);
            HiddenColumns.Add(x => x.Conversion);
            
            // Cells come from ConvertImage, so only rows with a conversion script show the icon.
            ActionColumns.Add(new DynamicImageColumn(ConvertImage)
            {
                Position = DynamicActionColumnPosition.AfterActions
            });
            AddButton("Update Expressions", null, (b, rows) =>
            {
                UpdateExpressions(rows.ToArray<ProductDimensionUnit>());
                return false;
            });
            ConvertButton = AddButton("Convert Movements", null, (b, rows) =>
            {
                UpdateConversion(rows.ToArray<ProductDimensionUnit>());
                return false;
            });
        }

        protected override void SelectItems(CoreRow[] rows)
        {
            base.SelectItems(rows);
            // Only the first selected row is checked, so a mixed selection shows or hides the
            // button according to that row alone; a null or empty selection yields a null string
            // here.
            if (!((rows?.FirstOrDefault()?.Get<ProductDimensionUnit, string>(x => x.Conversion, true)).IsNullOrWhiteSpace()))
            {
                ConvertButton.Visibility = Visibility.Visible;
            }
            else
            {
                ConvertButton.Visibility = Visibility.Collapsed;
            }
        }

        private static readonly System.Windows.Media.ImageSource CONVERT = Lucide.arrow_right_left;
        /// <summary>
        /// A null row gets the icon unconditionally; a real row gets it only when its Conversion is
        /// non-blank, and returning null leaves the cell without an image.
        /// </summary>
        private ImageSource ConvertImage(CoreRow row)
        {
            if (row is not null)
            {
                if (!string.IsNullOrWhiteSpace(row.Get<ProductDimensionUnit, string>(x => x.Conversion, true)))
                {
                    return CONVERT;
                }
                return null;
            }
            return CONVERT;
        }

        protected override void DoValidate(ProductDimensionUnit[] items, List<string> errors)
        {
            base.DoValidate(items, errors);
            foreach (var item in items)
            {
                item.Validate(errors);
            }
        }

        private static void UpdateConversion(ProductDimensionUnit[] items)
        {
            int? nMovements = null;
            Exception? exception = null;
            // Matches stock movements whose dimension unit is any of the given units.
            var filter = FilterBuilder.InList(Filter<StockMovement>.Where(x => x.Dimensions.Unit.ID), items.ToArray<ProductDimensionUnit, Guid>(x => x.ID));
            var columns = Dimensions.AddDimensionsColumns(Columns.Required<StockMovement>().Add(x => x.Units).Add(x => x.Received).Add(x => x.Issued), x => x.Dimensions);
            // Only IDs are fetched for this count; the count feeds the confirmation text, the loop
            // bound and the progress percentage.
            var nTotal = Client.Query<StockMovement>(filter, Columns.None<StockMovement>().Add(x => x.ID)).Rows.Count;
            if (MessageWindow.ShowYesNo($"This will potentially update the dimensions of {nTotal} stock movements, and this cannot be reversed. Are you sure you wish to proceed?", "Confirm"))
            {
                Progress.ShowModal("Updating Dimensions", progress =>
                {
                    try
                    {
                        progress.Report("Updating Stock Movements");
                        var n = 0;
                        var u = 0;
                        var done = false;
                        // Reports roughly every 1% of movements; for example 2500 movements gives
                        // 25, while 50 movements gives 0, which is clamped to 1 so the modulo
                        // below never divides by zero.
                        var percent = Math.Max(nTotal / 100, 1);
                        // Movements are read in pages of 1000 rows, and range.Next advances to the
                        // following page.
                        var range = CoreRange.Database(1000);
                        // The loop stops when the processed count reaches the total, an empty page
                        // arrives, or a short page has been handled.
                        while (n < nTotal && !done)
                        {
                            var rows = Client.Query<StockMovement>(filter, columns, null, range).Rows;
                            if (rows.Count == 0)
                            {
                                break;
                            }

                            // A page shorter than the page size is the last one; 2500 movements
                            // are read as 1000, 1000 and 500.
                            if (rows.Count < 1000)
                            {
                                done = true;
                            }

                            range.Next();
                            List<StockMovement> updated = new(rows.Count);
                            for (var d = 0; d < rows.Count; d++)
                            {
                                if (n % percent == 0)
                                {
                                    progress.Report($"Updating Stock Movements: {(double)n / (double)nTotal * 100:F0}%");
                                }

                                var s = rows[d].ToObject<StockMovement>();
                                // Received takes priority over Issued; a movement with neither
                                // above zero is counted in n but left unconverted.
                                if (s.Received.IsEffectivelyGreaterThan(0))
                                {
                                    PRSDimensionUtils.DimensionUtils.ConvertDimensions(s, x => x.Dimensions, x => x.Received, x => x.Cost, Client<ProductDimensionUnit>.Provider);
                                }
                                else if (s.Issued.IsEffectivelyGreaterThan(0))
                                {
                                    PRSDimensionUtils.DimensionUtils.ConvertDimensions(s, x => x.Dimensions, x => x.Issued, x => x.Cost, Client<ProductDimensionUnit>.Provider);
                                }
                                // Only movements the conversion actually changed are saved, and u
                                // counts those, so the final message reports changed rather than
                                // examined movements.
                                if (s.IsChanged())
                                {
                                    updated.Add(s);
                                    u++;
                                }

                                n++;
                            }
                            // Each page is saved on its own, so an exception partway leaves
                            // earlier pages saved while nMovements stays null and the error is
                            // shown instead.
                            Client.Save(updated, "Updated conversion script.");
                        }
                        nMovements = u;
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                });
                // nMovements is set only after the whole loop completes; these results are read
                // after ShowModal returns.
                if (nMovements is not null)
                {
                    MessageWindow.ShowMessage($"Update successful: {nMovements.Value} movements updated.", "Success");
                }
                else if (exception is not null)
                {
                    MessageWindow.ShowError("Error while updating dimensions", exception, "Error", true);
                }
            }
        }

        private static void UpdateExpressions(ProductDimensionUnit[] items)
        {
            // Set inside the progress callback and read after ShowModal returns; only one of the
            // two ends up non-null.
            Dictionary<Type, int>? results = null;
            Exception? exception = null;
            Progress.ShowModal("Updating Dimensions", progress =>
            {
                try
                {
                    results = DimensionUnitUtils.UpdateExpressions<ProductDimensionUnit, ProductDimensionUnitLink>(items, progress);
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
            });
            if (results is not null)
            {
                // Builds one bullet line per type in the result, naming the type and how many of
                // its items were updated.
                MessageWindow.ShowMessage("Update successful:\n" + string.Join("\n", results.Select(x => $"- {x.Key.Name}: {x.Value} items updated")), "Success");
            }
            else if (exception is not null)
            {
                MessageWindow.ShowError("Error while updating dimensions", exception, "Error", true);
            }
        }

        /// <summary>
        /// Carry decisions from DoBeforeSave to DoAfterSave for the same save.
        /// </summary>
        bool ShouldUpdateExpressions;
        ProductDimensionUnit[] _updates;
        protected override void DoBeforeSave(IDynamicEditorForm editor, ProductDimensionUnit[] items, CancelEventArgs cancel)
        {
            base.DoBeforeSave(editor, items, cancel);
            // Reset on every save so an earlier yes does not trigger another update.
            ShouldUpdateExpressions = false;
            if (items.Any(x => x.HasOriginalValue(e => e.Format!) || x.HasOriginalValue(e => e.Formula!)))
            {
                if (MessageWindow.ShowYesNo("The format and/or formula has been changed; do you wish to update the UnitSize/Value of every item that uses dimension to match the new expression? (This may take a while)", "Update expressions?"))
                {
                    ShouldUpdateExpressions = true;
                }
            }
            // Collected whether or not the expression prompt was accepted; DoAfterSave reloads the
            // script cache for these IDs.
            _updates = items.Where(x => x.HasOriginalValue(e => e.Conversion!)).ToArray();

        }

        protected override void DoAfterSave(IDynamicEditorForm editor, ProductDimensionUnit[] items)
        {
            base.DoAfterSave(editor, items);
            if (ShouldUpdateExpressions)
            {
                UpdateExpressions(items);
            }
            // Null before the first save; cleared after the reload so a later save does not repeat
            // it.
            if (_updates is not null && _updates.Length > 0)
            {
                PRSDimensionUtils.DimensionUtils.ReloadDimensionScriptCache(_updates.ToArray<ProductDimensionUnit, Guid>(x => x.ID), Client<ProductDimensionUnit>.Provider);
                _updates = null;
            }
        }

        protected override bool DoMerge(CoreRow[] rows)
        {
            // Flags that must match across every merged row.
            var columns = new Column<ProductDimensionUnit>[]
                          {
                              new Column<ProductDimensionUnit>(x => x.HasLength),
                              new Column<ProductDimensionUnit>(x => x.HasQuantity),
                              new Column<ProductDimensionUnit>(x => x.HasHeight),
                              new Column<ProductDimensionUnit>(x => x.HasWeight),
                              new Column<ProductDimensionUnit>(x => x.HasWidth),
                          };
            // Taken from the last row before the base merge runs; its Code appears in the prompt
            // and it is the unit whose expressions get updated.
            var item = rows.Last().ToObject<ProductDimensionUnit>();
            // Incompatible when a column holds more than one distinct value, e.g. HasLength true,
            // true, false gives {true, false}, and skipping one still leaves a value.
            bool IsIncompatible(Column<ProductDimensionUnit> c)
                => rows.Select(r => r[c.Property]).Distinct().Skip(1).Any();
            if (columns.Any(IsIncompatible))
            {
                MessageWindow.ShowMessage("These dimension units are incompatible, and cannot be merged.\n\n(Dimension units can only be merged if they have the same [HasQuantity], [HasLength], [HasWidth], [HasHeight] and [HasWeight] values).", "Incompatible units", MessageWindow.WarningImage);
                return false;
            }
            // The expression prompt appears only when the base merge succeeds.
            if (base.DoMerge(rows))
            {
                if (MessageWindow.ShowYesNo($"Do you wish to update the UnitSize/Value for every item that uses {item.Code}? (This may take a while)", "Update Expressions?"))
                {
                    UpdateExpressions([item]);
                }

                return true;
            }
            return false;
        }

        protected override void CustomiseEditor(IDynamicEditorForm form, ProductDimensionUnit[] items, DynamicGridColumn column, BaseEditor editor)
        {
            base.CustomiseEditor(form, items, column, editor);
            if (column.ColumnName == nameof(ProductDimensionUnit.Conversion) && editor is ScriptEditor scriptEditor)
            {
                // Template mode with a custom click handler that opens a separate Python script
                // window.
                scriptEditor.Type = ScriptEditorType.TemplateEditor;
                scriptEditor.OnEditorClicked += () =>
                {
                    // Starts from the first item's script when it is not blank, otherwise from the
                    // default conversion script.
                    var script = items.FirstOrDefault()?.Conversion.NotWhiteSpaceOr() ?? DimensionUnit.DefaultConvertDimensionsScript();
                    var editor = new ScriptEditorWindow(script, SyntaxLanguage.Python);
                    if (editor.ShowDialog() == true)
                    {
                        foreach (var item in items)
                        {
                            // The edited script is written to every item in the editor, so a
                            // multi-item edit gives them all the same script.
                            SetEditorValue(item, column.ColumnName, editor.Script);
                        }
                    }
                };
            }
        }
    }
}
