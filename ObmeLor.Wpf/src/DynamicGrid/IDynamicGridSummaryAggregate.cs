/*
 * Adds formatting to Syncfusion's ISummaryAggregate summaries.
 */
using ObmeLor.Clients;
using System.Windows.Controls;
using Syncfusion.Windows.Shared;
using Syncfusion.Data;
using System.Windows;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.TreeGrid;
using Syncfusion.Data.Extensions;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid
{
    public interface IDynamicGridSummaryAggregate: ISummaryAggregate
    {
        /// <summary>
        /// Takes a command string and a format string and returns the formatted text.
        /// </summary>
        string Format(string command, string format);
    }
}
