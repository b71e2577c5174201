/*
 * Dock panel listing consignments that are still open. Refresh clears the grid and starts a load
 * of every consignment whose Closed date is still DateTime.MinValue, sorted by estimated warehouse
 * arrival. The result is handed back to the grid through the Dispatcher. Setup does nothing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace PrivaTor;

/// <summary>
/// Interaction logic for ConsignmentDock.xaml
/// </summary>
public partial class ConsignmentDock : UserControl, IDockPanel
{
    public ConsignmentDock()
    {
        InitializeComponent();
    }

    public void Setup()
    {
    }

    public void Refresh()
    {
        Consignments.ItemsSource = null;
        
        new Client<Consignment>().Load(
            Filter<Consignment>.Where(x => x.Closed).IsEqualTo(DateTime.MinValue),
            new SortOrder<Consignment>(x => x.EstimatedWarehouseArrival), 
            CoreRange.All,
            (c, e) =>
            {
                // The load finishes in a callback, so the result is assigned through
                // Dispatcher.Invoke to set the WPF control on its own thread.
                Dispatcher.Invoke(() =>
                {
                    Consignments.ItemsSource = c;
                });
            });
    }
}
