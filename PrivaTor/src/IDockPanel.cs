/*
 * Contract for a dock panel that offers two parameterless, void steps: Setup and Refresh. Neither
 * takes nor returns data, so any state either step needs lives in the implementing panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Rpc;
using PrivaTor.Dashboards;
using ObmeLor.Wpf;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;
using Syncfusion.Windows.Tools.Implementation;
using Image = System.Windows.Controls.Image;
using ObmeLor.Core;
using SystemColors = System.Windows.SystemColors;
using Application = System.Windows.Application;


namespace PrivaTor
{
    public interface IDockPanel
    {
        void Setup();

        void Refresh();
    }

}
