/*
 * Exposes one equipment row as bindable properties: its code, group, tracker battery and location,
 * and digital key. Each value is read through Get from the columns mapped in ConfigureColumns.
 * Every row change makes sure a background loop is running. Once a second that loop builds a
 * two-factor code from the row ID and updates TwoFactorCode only when the code differs. Dispose
 * cancels the shared token, which ends the loop at its next check.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
#pragma warning disable CS4014

namespace PRS.Avalonia;
public class EquipmentShell: Shell<EquipmentModel, Equipment>, IDisposable
{
    /// <summary>
    /// Properties read through Get are keyed by the names passed to Map in ConfigureColumns, so a
    /// renamed property needs its mapping renamed to match.
    /// </summary>
    public string Code => Get<string>();
    public string Description => Get<string>();
    public string Notes => Get<string>();
    public Guid GroupID => Get<Guid>();
    public string GroupName => Get<string>();
    public Guid ThumbnailID => Get<Guid>();

    /// <summary>
    /// Resolved by the parent model from the group's thumbnail ID on every read.
    /// </summary>
    public byte[] Thumbnail => this.Parent.GetImageSource(ThumbnailID);
    
    public string _twoFactorCode = "";

    /// <summary>
    /// Generates a Google Authenticator compatible Two-Factor-Auth code for the equipment.
    /// We hook into PropertyChanged to utilise the INotifyPropertyChanged functionality on the shell class.
    /// </summary>
    public string TwoFactorCode {
        get => _twoFactorCode;
        set => SetProperty(ref _twoFactorCode, value, nameof(this.TwoFactorCode));
    }

    /// <summary>
    /// Shared by the polling loop and Dispose; it is never recreated, so any loop started after
    /// Dispose exits on its first check.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource = new();

    private Task? _twoFactorTask;
    
    public void Dispose()
    {
        // We turn off the google authenticator update task.
        _cancellationTokenSource.Cancel();
    }
    /// <summary>
    /// Starts the polling loop unless one is already running. The loop only ends on cancellation
    /// or an exception, and reads the current ID on each pass.
    /// </summary>
    protected override void RowChanged()
    {
        base.RowChanged();
        // Keeps one loop per shell; later row changes reuse the running loop, which reads the new
        // ID on its next pass.
        if (_twoFactorTask != null && !_twoFactorTask.IsCompleted)
            return;
        _twoFactorTask = Task.Run(async () =>
        {
            try
            {
                while (!_cancellationTokenSource.IsCancellationRequested)
                {
                    // The code depends only on the 16 bytes of the row's Guid here.
                    var code = Authenticator.GenerateGoogleAuthenticatorCode(this.ID.ToByteArray());
                    // Skipping unchanged codes avoids a property-change notification every second.
                    if (!string.Equals(code, _twoFactorCode))
                    {
                        this.TwoFactorCode = code;
                    }

                    // The delay ignores the token, so cancellation is seen up to a second later,
                    // at the while check.
                    await Task.Delay(1000);
                }
            }
            catch (Exception)
            {
                _cancellationTokenSource.Dispose();
            }
        });
    }

    public Guid SpecificationSheetID
    {
        get => Get<Guid>();
        set => Set(value, true);
    }
    
    public double BatteryDouble => Get<double>();
    public DateTime LastUpdate => Get<DateTime>();
    public double Latitude => Get<double>();
    public double Longitude => Get<double>();
    public string Address => Get<string>();

    public Guid DigitalKey => Get<Guid>();
    public string DigitalKeyCode => Get<string>();

    public double ColumnWidth
    {
        // 55 when the parent model has images, otherwise 0.
        get => this.Parent.HasImages() ? 55 : 0;
    }
    
    /// <summary>
    /// F2 rounds to two decimals, e.g. 87.456 gives "Battery 87.46".
    /// </summary>
    public string Battery => "Battery " + BatteryDouble.ToString("F2");
    
    /// <summary>
    /// Formatted as day, abbreviated month and two-digit year.
    /// </summary>
    public string BatteryLastUpdate => "Last Update: " + LastUpdate.ToString("dd MMM yy");

    protected override void ConfigureColumns(ShellColumns<EquipmentModel, Equipment> columns)
    {
        // Group, Tracker and DigitalKey paths pull linked records' fields into this row's flat
        // columns.
        columns
            .Map(nameof(Code), x => x.Code)
            .Map(nameof(Description), x => x.Description)
            .Map(nameof(Notes), x => x.Notes)
            .Map(nameof(GroupID), x => x.Group.ID)
            .Map(nameof(GroupName), x => x.Group.Description)
            .Map(nameof(ThumbnailID), x => x.Group.Thumbnail.ID)
            .Map(nameof(SpecificationSheetID), x => x.SpecificationSheet.ID)
            .Map(nameof(BatteryDouble), x => x.Tracker.BatteryLevel)
            .Map(nameof(LastUpdate), x => x.Tracker.Location.Timestamp)
            .Map(nameof(Latitude), x => x.Tracker.Location.Latitude)
            .Map(nameof(Longitude), x => x.Tracker.Location.Longitude)
            .Map(nameof(Address), x => x.Tracker.Location.Address)
            .Map(nameof(DigitalKey), x => x.DigitalKey.ID)
            .Map(nameof(DigitalKeyCode), x => x.DigitalKey.Code);
    }

    public override string[] TextSearchValues()
    {
        // Only these five strings take part in text search; IDs and numeric tracker values do not.
        return new[] { Code, Description, Notes, GroupName, Address };
    }
}
