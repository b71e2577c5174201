/*
 * Grid for StandardLeave records that uses DynamicDataGrid behaviour unchanged.
 */
using Selnoto.Classes;
using ObmeLor.DynamicGrid;

namespace PrivaTor.Grids
{
    public class StandardLeaveGrid : DynamicDataGrid<StandardLeave>
    {
        
    }
}
