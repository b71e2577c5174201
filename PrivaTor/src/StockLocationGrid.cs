/*
 * Shows stock locations in a dynamic grid, with helpers for a stocktake status column. The tooltip
 * and image helpers read the same two values from a row, the current stocktake ID and the next
 * stocktake date, and pick a message or icon from them. A null row stands for the column header.
 * The grid turns on multi-select, row filtering, column selection and a record count. Validation
 * adds errors for default locations that are inactive or not permanent, and the stocktake action
 * opens a modal window for the chosen rows.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using Selnoto.Classes;
using ObmeLor.Wpf;
using PRS.Shared;
using System.Collections.Generic;
using Syncfusion.Data.Extensions;

namespace PrivaTor
{
    public class StockLocationGrid : DynamicDataGrid<StockLocation>
    {
        /// <summary>
        /// Public field, so code outside the class can reach the stocktake button directly.
        /// </summary>
        public Button StockTakeBtn;

        #region "Stock takes"

        /// <summary>
        /// A null row (the header) gets this icon; the header and the not-yet-due states use the
        /// same Lucide image.
        /// </summary>
        private ImageSource _stocktakeheader = Lucide.schedule_enabled;
        private ImageSource _stocktakedisabled = Lucide.schedule_disabled;
        private ImageSource _stocktakeinprogress = Lucide.bell;
        private ImageSource _stocktakenotyetdue = Lucide.schedule_enabled;
        private ImageSource _stocktakeoverdue = Lucide.schedule_overdue;

        /// <summary>
        /// An in-progress stocktake is checked first and wins even when a next date is also set;
        /// otherwise an empty date means nothing is scheduled.
        /// </summary>
        private FrameworkElement StockTakeStatusToolTip(DynamicActionColumn column, CoreRow? row)
        {
            if (row != null)
            {
                if (row.Get<StockLocation, Guid>(x => x.Stocktake.ID, true) != Guid.Empty)
                {
                    return column.TextToolTip("Stocktake in progress");
                }
                else
                {
                    if (CoreUtils.IsEmpty(row.Get<StockLocation, DateTime>(x => x.NextStocktake, true)))
                    {
                        return column.TextToolTip("No Stocktake scheduled");
                    }
                    else
                    {
                        // The time part is dropped and the date is shown as two-digit day,
                        // abbreviated month and two-digit year.
                        return column.TextToolTip($"Stocktake due on {row.Get<StockLocation, DateTime>(x => x.NextStocktake, true).Date:dd MMM yy}");
                    }
                }
            }
            else
            {
                return column.TextToolTip($"Indicates the Stocktake status of this location");
            }
        }

        /// <summary>
        /// Follows the same decision order as the tooltip, so the icon and its tooltip always
        /// describe the same state.
        /// </summary>
        private ImageSource StockTakeStatusImage(CoreRow? row)
        {
            if (row != null)
            {
                if (row.Get<StockLocation, Guid>(x => x.Stocktake.ID, true) != Guid.Empty)
                {
                    return _stocktakeinprogress;
                }
                else
                {
                    if (CoreUtils.IsEmpty(row.Get<StockLocation, DateTime>(x => x.NextStocktake, true)))
                    {
                        return _stocktakedisabled;
                    }
                    else
                    {
                        // Only the date parts are compared, so a next date of today counts as
                        // overdue, while any time tomorrow is still not yet due.
                        if(row.Get<StockLocation,DateTime>(x=>x.NextStocktake, true).Date <= DateTime.Today)
                            return _stocktakeoverdue;
                        else
                            return _stocktakenotyetdue;
                    }
                }
            }
            else
            {
                return _stocktakeheader;
            }

        }

        /// <summary>
        /// True when the date, without its time, is on or before today, the same test the status
        /// icon uses for overdue.
        /// </summary>
        private bool StockTakeCompleted(DateTime currentStocktake)
        {
            return currentStocktake.Date <= DateTime.Today;
        }

        #endregion

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            // The base options are applied first so the four settings below override whatever the
            // base sets.
            base.DoReconfigure(options);
            options.MultiSelect = true;
            options.FilterRows = true;
            options.SelectColumns = true;
            options.RecordCount = true;
        }


        /// <summary>
        /// With no rows it shows a message and returns false; otherwise it blocks on the modal
        /// stocktake window for all given rows and then returns true.
        /// </summary>
        private bool DoStockTake(Button sender, CoreRow[] rows)
        {
            if (!rows.Any())
            {
                MessageBox.Show("Please select at least one row for Stocktake!");
                return false;
            }
            StockTakeWindow window = new StockTakeWindow(rows);
            window.ShowDialog();

            return true;
        }

        protected override void DoValidate(StockLocation[] items, List<string> errors)
        {
            // Base validation runs first, so its errors come before the ones added here.
            base.DoValidate(items, errors);

            var EmptyLocActive = false;
            var DefaultInactive = false;
            var DefaultNotPermanent = false;

            // Flags are gathered over all items, so each message is added at most once however
            // many items break the rule.
            foreach (var item in items)
            {
                if (item.Default && !item.Active)
                    DefaultInactive = true;
                // A default location must have the Permanent type; any other value sets the flag.
                if (item.Default && !item.Type.Equals(StockLocationType.Permanent))
                    DefaultNotPermanent = true;
            }

            if (EmptyLocActive)
            {
                errors.Add("Non-Empty locations must always be [Active]!");
            }
            if (DefaultInactive)
            {
                errors.Add("Default locations must always be [Active]!");
            }
            if (DefaultNotPermanent)
            {
                errors.Add("Default locations must always be [Permanent]!");
            }
        }


        private void CustomiseEditor(IDynamicEditorForm sender, StockLocation[] items, DynamicGridColumn column, BaseEditor editor)
        {
            if (column.ColumnName.Equals("Active"))
            {
            }
        }

    }
}
