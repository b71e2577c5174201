/*
 * Data grid for purchase order categories whose IsDefault flag appears as a clickable tick column
 * headed "Default" instead of a plain column.
 */
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

using Selnoto.Classes;

using System;

namespace PrivaTor
{
    public class PurchaseOrderCategoryGrid : DynamicDataGrid<PurchaseOrderCategory>
    {
        public PurchaseOrderCategoryGrid()
        {
            HiddenColumns.Add("IsDefault");

            ActionColumns.Add(new DynamicTickColumn<PurchaseOrderCategory, Boolean>(x => x.IsDefault, null, Lucide.check_circle, null, IsDefaultClicked)
            {
                HeaderText = "Default"
            });

            HeaderHeight = 50;
        }

        /// <summary>
        /// Clicking flips the flag and saves only that row, leaving other categories' flags as they
        /// are.
        /// </summary>
        private Boolean IsDefaultClicked(CoreRow row)
        {
            var p = row.ToObject<PurchaseOrderCategory>();
            p.IsDefault = !p.IsDefault;
            SaveItem(p);
            return true;
        }
    }
}
