/*
 * An observable menu entry holding an ID, a description and a selected flag, each raising change
 * notifications; the constructor sets all three.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PRS.Avalonia.Modules
{
    public partial class EquipmentMapsMenuItem : ObservableObject
    {
        [ObservableProperty] public partial bool Selected { get; set; }
        [ObservableProperty] public partial string Description { get; set; }
        [ObservableProperty] public partial Guid ID { get; set; }

        public EquipmentMapsMenuItem(Guid id, string description, bool selected)
        {
            Selected = selected;
            Description = description;
            ID = id;
        }
    }
}
