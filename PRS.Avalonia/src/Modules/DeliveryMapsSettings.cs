/*
 * Local configuration settings holding selected category IDs, which default to an empty array.
 */
using System;
using ObmeLor.Configuration;

namespace PRS.Avalonia.Modules;

public class DeliveryMapsSettings : ILocalConfigurationSettings
{
    public Guid[] SelectedCategories { get; set; } = Array.Empty<Guid>();
}
