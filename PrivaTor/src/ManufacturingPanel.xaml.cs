/*
 * Defines a collapse notification that carries a bool, and the contract for a manufacturing panel
 * column that holds packets, a title, a category Guid and a collapse state.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using ObmeLor.Wpf;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.Grid.Helpers;
using ObmeLor.Clients;
using ObmeLor.Core;


namespace PrivaTor
{
    public delegate void CollapsingEventHandler(object sender, bool collapsed);
    
    public interface IManufacturingPanelColumn
    {
        string Title { get; set; }
        bool Collapsed { get; set; }
        /// <summary>
        /// Write-only: callers can set the panel data but cannot read it back through this
        /// interface.
        /// </summary>
        ManufacturingPanelData Data { set; }
        Guid Category { get; set; }
        void SetPackets(IEnumerable<ManufacturingPacket> packets);
        IEnumerable<ManufacturingPacket> GetSelectedPackets();
        IEnumerable<ManufacturingPacket> GetPackets();
        event CollapsingEventHandler OnCollapsed;
    }
    

    
}
