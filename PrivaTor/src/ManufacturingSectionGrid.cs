using System;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;

using Selnoto.Classes;

namespace PrivaTor
{
    public class ManufacturingSectionGrid : DynamicOneToManyGrid<ManufacturingFactory, ManufacturingSection>
    {
        protected override void DoReconfigureEditors(DynamicEditorGrid grid, ManufacturingSection[] items)
        {
            base.DoReconfigureEditors(grid, items);
            // Keeps the station names list length in step with the Stations count, treating a null
            // count as 0.
            if (grid.FindEditor("StationNames") is StationNamesEditorControl stations)
            {
                // This is a very rough attempt at ensuring the station names list reflects the station count
                var count = grid.FindEditor("Stations");
                if (count != null)
                    stations.SetCount(Convert.ToInt32(count.GetValue("Stations") ?? 0));
            }
        }
    }
}
