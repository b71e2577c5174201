/*
 * Edits a shipment's code, description, type and GPS tracker in a modal dialog. The constructor
 * copies the values into the controls, treating null or whitespace-only text as empty, and lists
 * all trackers sorted by description. OK writes the edited values straight into the shipment
 * passed in; Cancel leaves it unchanged. The barcode is shown but is not written back.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Wpf;
using System;
using System.Linq;
using System.Windows;

namespace PrivaTor.Shipping;

/// <summary>
/// Interaction logic for EditShipment.xaml
/// </summary>
public partial class EditShipment : ThemableWindow
{

    readonly Selnoto.Classes.Shipment Shipment;

    public EditShipment(Shipment shipment)
    {
        InitializeComponent();

        Shipment = shipment;
        Code.Text = String.IsNullOrWhiteSpace(Shipment.Code) ? "" : Shipment.Code;
        Description.Text = String.IsNullOrWhiteSpace(Shipment.Description) ? "" : Shipment.Description;
        RackType.Text = String.IsNullOrWhiteSpace(Shipment.Type) ? "" : Shipment.Type;

        var trackers = new Client<GPSTracker>().Load(null, new SortOrder<GPSTracker>(e => e.Description));
        // Each tracker becomes an ID/Name pair, so the combo box can show "Description (DeviceID)"
        // while its SelectedValue is the tracker's Guid.
        Tracker.ItemsSource = trackers.Select(e => new { ID = e.ID, Name = $"{e.Description} ({e.DeviceID})" }).ToList();
        Tracker.DisplayMemberPath = "Name";
        Tracker.SelectedValuePath = "ID";
        Tracker.SelectedValue = Shipment.Tracker.ID;

        Barcode.Text = Shipment.BarCode;
    }

    private void OKButton_Click(object sender, RoutedEventArgs e)
    {
        Shipment.Code = Code.Text;
        Shipment.Description = Description.Text;
        Shipment.Type = RackType.Text;
        // When no tracker is selected, the link is cleared by storing Guid.Empty.
        Shipment.Tracker.ID = Tracker.SelectedValue != null ? (Guid)Tracker.SelectedValue : Guid.Empty;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
