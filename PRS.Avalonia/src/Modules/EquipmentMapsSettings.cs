/*
 * Holds the map's locally saved category selection, which starts empty.
 */
using System;
using ObmeLor.Avalonia;
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public class EquipmentMapsSettings : ILocalConfigurationSettings
{
    public Guid[] SelectedCategories { get; set; } = Array.Empty<Guid>();
}
