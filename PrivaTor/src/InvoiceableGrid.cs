/*
 * Lists the records of the current invoice's job and lets the user attach them to that invoice or
 * detach them from it. Reload builds the filter from the Invoice property and from
 * InvoiceGridSettings, whose combo box and checkbox changes trigger a Refresh. An action column
 * shows each row's invoice status and toggles one row when clicked. The Include and Exclude
 * buttons share one handler that tells them apart by sender. All of these need Invoice set with a
 * non-empty ID, and each change is written back at once through Client.Save.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PrivaTor;
public abstract class InvoiceableGrid<T> : DynamicDataGrid<T>, INotifyPropertyChanged where T : Entity, IInvoiceable, IRemotable, IPersistent, new()
{
    /// <summary>
    /// The faded icons mark rows that sit on a different invoice, and the full icons mark rows on
    /// this invoice.
    /// </summary>
    private readonly ImageSource chargeable_excluded = ObmeLor.WPF.ImageUtils.Fade(PRS.Shared.Lucide.check_circle, 0.8f);
    private readonly ImageSource chargeable_included = PRS.Shared.Lucide.check_circle;
    private readonly ImageSource unchargeable_excluded = ObmeLor.WPF.ImageUtils.Fade(PRS.Shared.Lucide.circle_alert, 0.8f);
    private readonly ImageSource unchargeable_included = PRS.Shared.Lucide.circle_alert;

    protected abstract Expression<Func<T, JobLink>> JobColumn { get; }

    public Invoice Invoice { get; set; }
    Button IncludeButton;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Replacing the whole settings object raises PropertyChanged, so the combo box and checkbox
    /// bound to its members read their values again.
    /// </summary>
    private InvoiceableGridSettings _invoiceGridSettings = new InvoiceableGridSettings();
    public InvoiceableGridSettings InvoiceGridSettings
    {
        get => _invoiceGridSettings;
        set
        {
            _invoiceGridSettings = value;
            OnPropertyChanged(nameof(InvoiceGridSettings));
        }
    }

    public InvoiceableGrid()
    {
        // These three values are read from each row by the include image, the tooltip and
        // IncludeOne, so they are kept as hidden columns.
        HiddenColumns.Add(x => x.Invoice.ID);
        HiddenColumns.Add(x => x.Invoice.Number);
        HiddenColumns.Add(x => x.Charge.Chargeable);

        ActionColumns.Add(
            new DynamicImageColumn(IncludeImage, IncludeOne)
            {
                ToolTip = IncludeToolTip
            }
        );

        // Both buttons call IncludeSelected, which compares the sender with IncludeButton to
        // choose between attaching and detaching.
        AddEditButton("Exclude", chargeable_excluded, IncludeSelected, DynamicGridButtonPosition.Right);
        IncludeButton = AddEditButton("Include", chargeable_included, IncludeSelected, DynamicGridButtonPosition.Right);


        var chargeType = new ComboBox();
        chargeType.VerticalContentAlignment = VerticalAlignment.Center;
        // Each item pairs an enum value with its caption, and SelectedValuePath "Key" means the
        // binding below stores the enum value itself.
        chargeType.ItemsSource = System.Enum.GetValues<InvoiceItemFilterType>().Select(x => new KeyValuePair<InvoiceItemFilterType, string>(x, x.GetCaption())).ToArray();
        chargeType.SelectedValuePath = "Key";
        chargeType.DisplayMemberPath = "Value";

        chargeType.Bind(ComboBox.SelectedValueProperty, this, x => x.InvoiceGridSettings.Filter);
        chargeType.SelectionChanged += ComboBox_SelectionChanged;

        AddFrameworkElement(chargeType, DynamicGridButtonPosition.Left);

        var chkChargeable = new CheckBox();
        chkChargeable.Content = "Only Chargeable?";
        chkChargeable.VerticalContentAlignment = VerticalAlignment.Center;
        chkChargeable.Bind(CheckBox.IsCheckedProperty, this, x => x.InvoiceGridSettings.OnlyChargeable);
        chkChargeable.Checked += CheckBox_Checked;
        chkChargeable.Unchecked += CheckBox_Unchecked;

        AddFrameworkElement(chkChargeable, DynamicGridButtonPosition.Left);
    }

    private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        // Changes that arrive before IsReady is set do not trigger a Refresh.
        if (!IsReady)
            return;

        Refresh();
    }

    private void CheckBox_Checked(object sender, RoutedEventArgs e)
    {
        if (!IsReady)
            return;

        Refresh();
    }

    private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsReady)
            return;

        Refresh();
    }

    private bool IncludeSelected(Button sender, CoreRow[] rows)
    {
        if (Invoice == null || Invoice.ID == System.Guid.Empty)
        {
            MessageWindow.ShowMessage("Please Select or Create an Invoice First!", "No invoice selected");
            return false;
        }

        using (new WaitCursor())
        {
            bool include = sender == IncludeButton;

            // A row whose invoice is neither empty nor this invoice passes through the loop
            // unchanged, so the buttons never move a row off another invoice.
            var items = rows.ToArray<T>();
            foreach (var item in items)
            {
                if (item.Invoice.ID == System.Guid.Empty || item.Invoice.ID == Invoice.ID)
                {
                    if (include)
                        item.Invoice.CopyFrom(Invoice);
                    else
                    {
                        // The ID is cleared explicitly as well as calling Clear, so the saved link
                        // is empty.
                        item.Invoice.ID = System.Guid.Empty;
                        item.Invoice.Clear();
                    }
                }
            }
            Client.Save(items, include ? "Added to Invoice" : "Removed From Invoice");

            return true;
        }
    }

    private bool IncludeOne(CoreRow arg)
    {

        if (arg == null)
        {
            return false;
        }

        if (Invoice == null || Invoice.ID == Guid.Empty)
        {
            MessageWindow.ShowMessage("Please Select or Create an Invoice First!", "No invoice selected");
            return false;
        }

        // A row on a different invoice is left alone, and returning false reports that nothing was
        // saved.
        var id = arg.Get<T, Guid>(x => x.Invoice.ID);

        if (id != System.Guid.Empty && id != Invoice.ID)
        {
            return false;
        }

        var item = arg.ToObject<T>();

        // Clicking toggles the row: an invalid link is pointed at this invoice and synchronised
        // with it, while a valid link is reset to an empty invoice.
        if (!item.Invoice.IsValid())
        {
            item.Invoice.ID = Invoice.ID;
            item.Invoice.Synchronise(Invoice);
        }
        else
        {
            item.Invoice.ID = System.Guid.Empty;
            item.Invoice.Synchronise(new Invoice());
        }
        Client.Save(item, "Added to Invoice");

        return true;
    }

    private ImageSource IncludeImage(CoreRow arg)
    {
        // A null row is taken as the column header and gets the included icon.
        if (arg == null)
            return chargeable_included;

        if (Invoice == null)
            return null;

        var id = arg.Get<T, Guid>(x => x.Invoice.ID);

        // Uninvoiced rows show no icon. For example, an ID equal to Invoice.ID with Chargeable
        // false gives unchargeable_included, and an ID from another invoice with Chargeable true
        // gives the faded chargeable_excluded.
        if (id == System.Guid.Empty)
            return null;

        var included = id == Invoice.ID;
        var chargeable = arg.Get<T, bool>(x => x.Charge.Chargeable);

        if (chargeable)
        {
            return included ? chargeable_included : chargeable_excluded;
        }
        else
        {
            return included ? unchargeable_included : unchargeable_excluded;
        }
    }

    private FrameworkElement IncludeToolTip(DynamicActionColumn column, CoreRow row)
    {
        if (row == null || Invoice == null)
            return null;
        var id = row.Get<T, Guid>(x => x.Invoice.ID);

        if (id == System.Guid.Empty)
            return column.TextToolTip("Not invoiced.");

        var included = id == Invoice.ID;
        var chargeable = row.Get<T, bool>(x => x.Charge.Chargeable);

        if (included)
        {
            if (!chargeable)
                return column.TextToolTip("Included on this invoice; not chargeable");
            else
                return column.TextToolTip("Included on this invoice");
        }
        else
        {
            // For a row on another invoice, the tooltip names that invoice's Number, which comes
            // from a hidden column.
            var number = row.Get<T, int>(x => x.Invoice.Number);
            if (!chargeable)
                return column.TextToolTip($"Included on invoice {number}; not chargeable");
            else
                return column.TextToolTip($"Included on invoice {number}");
        }
    }

    protected override void Reload(Filters<T> criteria, Columns<T> columns, ref SortOrder<T> sort, System.Threading.CancellationToken token, System.Action<CoreTable, Exception> action)
    {
        if (Invoice == null || Invoice.ID == System.Guid.Empty)
        {
            // Without a saved invoice, the None filter makes the grid load no rows.
            criteria.Add(new Filter<T>().None());
        }
        else
        {
            // JobColumn is turned into a dotted path plus ".ID", so for assignments the filter is
            // Job.ID equal to the invoice's job.
            criteria.Add(Filter<T>.Where<System.Guid>(CoreUtils.GetFullPropertyName(JobColumn, ".") + ".ID").IsEqualTo(Invoice.Job.ID));
            // OtherInvoices matches every invoiced row, this invoice's rows included. Uninvoiced
            // matches rows on this invoice or rows with no invoice. Any value not listed loads
            // nothing.
            criteria.Add(InvoiceGridSettings.Filter switch
            {
                InvoiceItemFilterType.OnlySelected => Filter<T>.Where<System.Guid>(x => x.Invoice.ID).IsEqualTo(Invoice.ID),
                InvoiceItemFilterType.OtherInvoices => Filter<T>.Where<System.Guid>(x => x.Invoice.ID).IsNotEqualTo(System.Guid.Empty),
                InvoiceItemFilterType.Uninvoiced => Filter<T>.Where<System.Guid>(x => x.Invoice.ID).IsEqualTo(Invoice.ID).Or(x => x.Invoice.ID).IsEqualTo(Guid.Empty),
                InvoiceItemFilterType.All => Filter.All<T>(),
                _ => Filter.None<T>(),
            });
            // The chargeable filter is added on top of the choice above and narrows every option.
            if (InvoiceGridSettings.OnlyChargeable)
                criteria.Add(Filter<T>.Where<bool>(x => x.Charge.Chargeable).IsEqualTo(true));
        }

        base.Reload(criteria, columns, ref sort, token, action);
    }

    protected void OnPropertyChanged([CallerMemberName] string property = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
