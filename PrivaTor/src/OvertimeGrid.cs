/*
 * Data grid for overtime records; its validation hook only defers to the base validation and adds
 * no checks.
 */
using System.Collections.Generic;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    public class OvertimeGrid : DynamicDataGrid<Overtime>
    {
        protected override void DoValidate(Overtime[] items, List<string> errors)
        {
            base.DoValidate(items, errors);
        }
    }
}
