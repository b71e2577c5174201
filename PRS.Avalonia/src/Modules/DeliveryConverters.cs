/*
 * Converts a DeliveryShell into display values: address text, a status brush, a date, an action
 * label and a description. The brush and date converters check Delivered, then Booked, then Due,
 * and a null shell gets a fallback value.
 */
using System;
using Avalonia.Media;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Converters;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public class DeliveryAddressConverter : AbstractConverter<DeliveryShell, String?> {
    /// <summary>
    /// Blank parts leave double spaces, which Replace collapses, so a null City gives "Street
    /// PostCode"; a null shell trims to an empty string.
    /// </summary>
    protected override string Convert(DeliveryShell? value, object? parameter = null)
        => $"{value?.Street} {value?.City} {value?.PostCode}".Trim().Replace("  ", " ");
}

public class DeliveryColorConverter : AbstractConverter<DeliveryShell, IBrush?> {
    public IBrush Delivered { get; set; }
    public IBrush Booked { get; set; }
    public IBrush Due { get; set; }
    public IBrush Unknown { get; set; }
    
    protected override IBrush? Convert(DeliveryShell? value, object? parameter = null) {
        return value == null ? Unknown
            : value.Delivered.IsEmpty() ? (value.Booked.IsEmpty() ? Due : Booked) : Delivered;
    }
}

public class DeliveryDateConverter : AbstractConverter<DeliveryShell, DateTime> {
    protected override DateTime Convert(DeliveryShell? value, object? parameter = null) {
        // Returns the Delivered date if set, else Booked, else Due; a null shell gives
        // DateTime.MinValue.
        return (value != null) ? ((value.Delivered.IsEmpty()) ? (value.Booked.IsEmpty())? value.Due : value.Booked : value.Delivered) : DateTime.MinValue;
    }
}

public class DeliveryCompletedConverter : AbstractConverter<DeliveryShell, string> {
    protected override string Convert(DeliveryShell? value, object? parameter = null)
        => value != null ? (value.Delivered.IsEmpty()) ? "Mark as Delivered" : "Clear Delivery Flag" : "";
}

public class DeliveryDescriptionConverter : AbstractConverter<DeliveryShell, string> {
    protected override string Convert(DeliveryShell? value, object? parameter = null) {
        // An empty JobID shows the contact name instead of the job.
        return value == null ? "" : (value.JobID == Guid.Empty) ? value.ContactName : value.JobNumber + ": " + value.JobName;
    }
}
