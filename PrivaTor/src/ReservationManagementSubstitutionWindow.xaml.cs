/*
 * A WPF dialog that substitutes a job requisition item's stock with a stock holding picked in the
 * substitutions grid, or with a new ad hoc holding the user enters on the spot. OK and Add both
 * end in Substitute. Substitute rewrites the item's dimensions, and its style if that option is
 * checked, saves it, and then saves a linked pair of movements: an issue out of the holding and a
 * receipt against the item and its job. The two checkboxes set the grid's filter flags and write
 * into the caller's settings object each time they change. DialogResult becomes true only after a
 * substitution has run.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;

namespace PrivaTor;

/// <summary>
///     Interaction logic for ReservationManagementSubstitutionWindow.xaml
/// </summary>
public partial class ReservationManagementSubstitutionWindow : Window
{
    /// <summary>
    /// The caller's settings object; the checkbox handlers write their values into it and save it,
    /// so the caller sees the changes.
    /// </summary>
    private readonly ReservationManagementUserSettings settings;

    public ReservationManagementSubstitutionWindow(JobRequisitionItem item, ReservationManagementUserSettings settings)
    {
        InitializeComponent();
        // If the Changed handlers fire on the next two assignments, this field is still null then,
        // so they only set the grid flags and skip the save.
        substitutions.JRI = item;
        SubstitutionFreeStock.IsChecked = settings.SubstituteFreeStockOnly;
        SubstitutionUpdateStyle.IsChecked = settings.SubstituteUpdateStyle;
        this.settings = settings;
    }

    private void Substitutions_OnOnSelectItem(object sender, DynamicGridSelectionEventArgs e)
    {
        // A null or empty selection leaves OK disabled.
        ok.IsEnabled = e.Rows?.Any() ?? false;
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        // Only the first selected row is used; with no selection or no item the click does nothing
        // and the dialog stays open.
        var holding = substitutions.SelectedRows?.FirstOrDefault()?.ToObject<StockHolding>();
        if (holding is null || substitutions.JRI is null) return;
        // A fresh transaction id ties together the two movements Substitute creates.
        Substitute(holding, Guid.NewGuid());
        DialogResult = true;
    }

    private void Substitute(StockHolding _holding, Guid transaction)
    {
        Progress.ShowModal("Substitution Item", progress =>
        {
            substitutions.JRI.Dimensions.CopyFrom(_holding.Dimensions, true);

            if (substitutions.UpdateStyle) substitutions.JRI.Style.CopyFrom(_holding.Style);

            Client.Save(substitutions.JRI, "Substituted by Requisition Management Screen");

            var fromMovement = _holding.CreateMovement();
            // The quantity is capped by what the holding has free: Available 3 against Qty 5 gives
            // 3 issued here and 3 received below.
            fromMovement.Issued = Math.Min(_holding.Available, substitutions.JRI.Qty);
            fromMovement.Notes = "Substituted by Requisition Management Screen";
            fromMovement.Employee.ID = App.EmployeeID;
            fromMovement.Cost = _holding.AverageValue;

            var toMovement = _holding.CreateMovement();
            toMovement.JobRequisitionItem.CopyFrom(substitutions.JRI);
            toMovement.Job.CopyFrom(substitutions.JRI.Job);
            toMovement.Received = Math.Min(_holding.Available, substitutions.JRI.Qty);
            toMovement.Notes = "Substituted by Requisition Management Screen";
            toMovement.Employee.ID = App.EmployeeID;
            toMovement.Cost = _holding.AverageValue;

            // Both movements share the transaction and are linked as a transfer before they are
            // saved together.
            StockMovement.LinkTransfers(fromMovement, toMovement, transaction);

            Client.Save(new[] { fromMovement, toMovement }, "Substituted by Requisition Management Screen");
        });
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void SubstitutionFreeStock_Changed(object sender, RoutedEventArgs e)
    {
        // A null IsChecked state counts as unchecked.
        substitutions.FreeStockOnly = SubstitutionFreeStock.IsChecked ?? false;

        if (settings != null)
        {
            settings.SubstituteFreeStockOnly = substitutions.FreeStockOnly;
            // Settings are saved on every toggle, not when the dialog closes.
            new UserConfiguration<ReservationManagementUserSettings>().Save(settings);
        }
    }

    private void SubstitutionUpdateStyle_Changed(object sender, RoutedEventArgs e)
    {
        substitutions.UpdateStyle = SubstitutionUpdateStyle.IsChecked ?? false;

        if (settings != null)
        {
            settings.SubstituteUpdateStyle = substitutions.UpdateStyle;
            new UserConfiguration<ReservationManagementUserSettings>().Save(settings);
        }
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (substitutions?.JRI is null)
        {
            MessageWindow.ShowMessage("No JRI Set!", "Error");
            return;
        }

        // The ad hoc movement is prefilled from the item, receiving its full quantity at zero
        // cost, so the new holding can cover the requisition.
        var movement = new StockMovement();
        movement.Date = DateTime.Now;
        movement.Product.CopyFrom(substitutions.JRI.Product);
        movement.Style.CopyFrom(substitutions.JRI.Style);
        movement.Dimensions.CopyFrom(substitutions.JRI.Dimensions);
        movement.Received = substitutions.JRI.Qty;
        movement.Employee.ID = App.EmployeeID;
        movement.Cost = 0;
        movement.Type = StockMovementType.AdHoc;
        movement.Notes = "Ad Hoc holding created by Requisition Management Substitution Screen";
        movement.Transaction = Guid.NewGuid();
        movement.System = true;


        // The editor locks the product, hides the job, requisition, scope, type, issue, balance
        // and charge fields, and shows Received as the on-hand quantity.
        var dialog = new StockMovementGrid();
        dialog.OnCustomiseEditor += (form, items, column, editor) =>
        {
            if (string.Equals(column.ColumnName, CoreUtils.GetFullPropertyName<StockMovement, Guid>(x => x.Product.ID, ".")))
            {
                editor.Editable = Editable.Disabled;
            }

            if (string.Equals(column.ColumnName, CoreUtils.GetFullPropertyName<StockMovement, Guid>(x => x.JobRequisitionItem.ID, ".")))
            {
                editor.Editable = Editable.Hidden;
            }

            if (string.Equals(column.ColumnName, CoreUtils.GetFullPropertyName<StockMovement, Guid>(x => x.JobScope.ID, ".")))
            {
                editor.Editable = Editable.Hidden;
            }

            if (string.Equals(column.ColumnName, CoreUtils.GetFullPropertyName<StockMovement, Guid>(x => x.Job.ID, ".")))
            {
                editor.Editable = Editable.Hidden;
            }

            if (string.Equals(column.ColumnName, CoreUtils.GetFullPropertyName<StockMovement, StockMovementType>(x => x.Type, ".")))
            {
                editor.Editable = Editable.Hidden;
            }

            if (string.Equals(column.ColumnName, CoreUtils.GetFullPropertyName<StockMovement, double>(x => x.Received, ".")))
            {
                editor.Caption = "On Hand Qty";
            }

            if (string.Equals(column.ColumnName, CoreUtils.GetFullPropertyName<StockMovement, double>(x => x.Issued, ".")))
            {
                editor.Editable = Editable.Hidden;
            }

            if (string.Equals(column.ColumnName, CoreUtils.GetFullPropertyName<StockMovement, double>(x => x.Balance, ".")))
            {
                editor.Editable = Editable.Hidden;
            }

            // A prefix match hides every sub-field of Charge, not one column.
            if (column.ColumnName.StartsWith(CoreUtils.GetFullPropertyName<StockMovement, ActualCharge>(x => x.Charge, ".") + "."))
            {
                editor.Editable = Editable.Hidden;
            }
        };

        dialog.OnValidate += (dynamicGrid, items, errors) =>
        {
            // The check reads the captured movement, not the items argument, so it relies on the
            // editor changing that same instance.
            if (movement.Location.ID == Guid.Empty) errors.Add("Location may not be empty!");
        };

        if (dialog.EditItems(new[] { movement }))
        {
            // The holding is found by the location, product, style, dimensions and job from the
            // edited movement, and only the columns Substitute and the row conversion need are
            // fetched.
            var data = new Client<StockHolding>()
                .Query(Filter<StockHolding>.Where(x => x.Location.ID)
                    .IsEqualTo(movement.Location.ID)
                    .And(x => x.Product.ID).IsEqualTo(movement.Product.ID)
                    .And(x => x.Style.ID).IsEqualTo(movement.Style.ID)
                    .And(x => x.Dimensions).DimensionEquals(movement.Dimensions)
                    .And(x => x.Job.ID).IsEqualTo(movement.Job.ID),
                    Columns.Required<StockHolding>()
                        .Add(x => x.Product.ID)
                        .Add(x=>x.Location.ID)
                        .Add(x=>x.Style.ID)
                        .AddDimensionsColumns(x => x.Dimensions)
                        .Add(x => x.Available)
                        .Add(x => x.AverageValue));

            // Only the first matching holding is used.
            var holding = data.Rows.FirstOrDefault()?.ToObject<StockHolding>();

            if (holding is not null)
            {
                // The transfer reuses the ad hoc movement's transaction instead of creating a new
                // one.
                Substitute(holding, movement.Transaction);
                DialogResult = true;
            }
            else MessageWindow.ShowMessage("Unable to locate new holding!", "Error");
        }
    }
}
