/*
 * Lists job design material items in a grid, clearing every option after the base grid has
 * configured them.
 */
using ObmeLor.DynamicGrid;

namespace PrivaTor.Panels.Jobs
{
    public class JobDesignMaterialList : DynamicItemsListGrid<JobDesignMaterialItem>
    {
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.Clear();
        }
    }
}
