/*
 * Lists the fields a residential dashboard filter can select by, plus All.
 */
using Syncfusion.Linq;
using System.Windows;
using Selnoto.Classes;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.Core;
using Microsoft.Extensions.DependencyInjection;

namespace PrivaTor.Dashboards
{
    /// <summary>
    /// SalespersonDepartment is value 0, so the default value is that member, not All.
    /// </summary>
    public enum ResidentialFilterMode
    {
        SalespersonDepartment,
        CustomerCode,
        CustomerName,
        JobStyle,
        QuoteTitle,
        All
    }
}
