/*
 * Lists deliveries in a dock panel, chosen by the Filter value each time Refresh runs. Refresh
 * clears the list, then starts one load sorted by due date for the matching filter. The load's
 * callback sets the list source through Dispatcher.Invoke, so the update runs on the control's
 * thread.
 */
using System;
using System.Windows.Controls;

using ObmeLor.Clients;
using ObmeLor.Core;
using Selnoto.Classes;
using ObmeLor.Wpf;

namespace PrivaTor;

/// <summary>
/// Interaction logic for DeliveryDock.xaml
/// </summary>
public partial class DeliveryDock : UserControl, IDockPanel
{
    public DeliveryDock()
    {
        InitializeComponent();
        Filter = DeliveryFilter.UnAssigned;
    }


    public DeliveryFilter Filter { get; set; }

    public void Setup()
    {

    }

    public void Refresh()
    {
        // Clearing first keeps stale rows from showing until the callback fills the list; a Filter
        // matching none of the three cases leaves the list empty.
        Deliveries.ItemsSource = null;

        if (Filter == DeliveryFilter.UnAssigned)
        {
            // Unassigned deliveries are those whose Assignment link is not valid; completion is
            // not checked here.
            new Client<Delivery>().Load(Filter<Delivery>.Where(x => x.Assignment).NotLinkValid(), new SortOrder<Delivery>(x => x.Due), CoreRange.All, (d, e) =>
            {
                Dispatcher.Invoke(() => Deliveries.ItemsSource = d);
            });
        }
        else if (Filter == DeliveryFilter.Booked)
        {
            // Booked means not yet completed (Completed still DateTime.MinValue) and with a valid
            // Assignment link.
            new Client<Delivery>().Load(Filter<Delivery>.Where(x => x.Completed).IsEqualTo(DateTime.MinValue).And(x => x.Assignment).LinkValid(), new SortOrder<Delivery>(x => x.Due), CoreRange.All, (d, e) =>
            {
                Dispatcher.Invoke(() => Deliveries.ItemsSource = d);
            });
        }
        else if (Filter == DeliveryFilter.Open)
        {
            var filter = Filter<Delivery>.Where(x => x.Completed).IsEqualTo(DateTime.MinValue);
            // The Ors entry also matches deliveries completed today, from midnight today up to but
            // not including midnight tomorrow.
            filter.Ors.Add(Filter<Delivery>.Where(x => x.Completed).IsGreaterThanOrEqualTo(DateTime.Today).And(x => x.Completed).IsLessThan(DateTime.Today.AddDays(1)));
            new Client<Delivery>().Load(filter, new SortOrder<Delivery>(x => x.Due), CoreRange.All, (d, e) =>
            {
                Dispatcher.Invoke(() => Deliveries.ItemsSource = d);
            });
        }
    }
}
