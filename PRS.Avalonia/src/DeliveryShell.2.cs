/*
 * Wraps a Delivery for list display, exposing its number, customer name and location line as
 * read-only values read live from Object.
 */
using System;
using Avalonia.Controls.Shapes;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class DeliveryShell : Shell<DeliveryModel, Delivery>
{
    public int Number => Object.Number;
    [Caption("Customer"), Name("CustomerName")] public string CustomerName => Object.Address.CustomerName;
    [Caption("Location"), Name("Address.Location.Line")] public string Location => Object.Address.Location.Line;
}
