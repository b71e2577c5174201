/*
 * Per-user invoice grid settings: an invoice item filter that starts as Uninvoiced, and an
 * OnlyChargeable flag. Both setters raise PropertyChanged with their property name on every
 * assignment, even when the value does not change.
 */
using System.Windows;
using Selnoto.Classes;

using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor;

public class InvoiceableGridSettings : IUserConfigurationSettings
{

    private bool _onlyChargeable;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling member's name when no argument is given, though both
    /// setters pass nameof explicitly.
    /// </summary>
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? property = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(property));
    }

    private InvoiceItemFilterType _filter = InvoiceItemFilterType.Uninvoiced;
    public InvoiceItemFilterType Filter
    {
        get { return _filter; }
        set
        {
            _filter = value;
            OnPropertyChanged(nameof(Filter));
        }
    }
    public bool OnlyChargeable
    {
        get { return _onlyChargeable; }
        set
        {
            _onlyChargeable = value;
            OnPropertyChanged(nameof(OnlyChargeable));
        }
    }
}
