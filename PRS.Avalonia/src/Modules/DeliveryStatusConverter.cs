/*
 * Turns a delivery shell into a status label. A non-empty Delivered gives DELIVERED, even when
 * Booked is also set. Otherwise a non-empty Booked gives BOOKED, else DUE. A null shell gives an
 * empty string.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia.Converters;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public class DeliveryStatusConverter : AbstractConverter<DeliveryShell, string>
{
    protected override string Convert(DeliveryShell value, object parameter = null)
    {
        if (value is not null)
            if (value.Delivered.IsEmpty())
                if (value.Booked.IsEmpty()) return "DUE";
                else return "BOOKED";
            else return "DELIVERED";
        else
            return "";
    }
}
