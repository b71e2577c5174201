/*
 * Data grid for product styles, with an image manager column at the start of each row backed by
 * the hidden image ID and file name columns. When the user may view style groups, a Groups button
 * opens a modal master list of them.
 */
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

using Selnoto.Classes;

using Lucid = PRS.Shared.Lucide;

using System;
using System.Windows.Controls;

namespace PrivaTor
{
    public class ProductStyleGrid : DynamicDataGrid<ProductStyle>, IDefaultGrid
    {
        public ProductStyleGrid()
        {
            HiddenColumns.Add(x => x.Image.ID);
            HiddenColumns.Add(x => x.Image.FileName);

            ActionColumns.Add(new DynamicImageManagerColumn<ProductStyle>(this, x => x.Image, true) { Position = DynamicActionColumnPosition.Start });
            
            if(Security.CanView<ProductStyleGroup>())
            {
                AddButton("Groups", Lucid.palette, ShowStyleGroups);
            }
        }

        /// <summary>
        /// The selected rows are ignored, and the method returns true once the dialog closes.
        /// </summary>
        private Boolean ShowStyleGroups(Button button, CoreRow[] rows)
        {
            var grid = new ObmeLor.DynamicGrid.MasterList(typeof(ProductStyleGroup), null, null, false, null, null);
            grid.ShowDialog();
            return true;
        }
    }
}
