/*
 * Records a notification about a delivery, pairing a DeliveryLink with a Location and a list of
 * retained item IDs. RetainedItemsList writes its count and then each Guid, and reads the same
 * layout back, so Pack and Unpack must stay in step. Init assigns an empty list after the base
 * initialisation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;

using ObmeLor.Core;

namespace Selnoto.Classes;

public class RetainedItemsList : List<Guid>, IPackable
{
    public void Pack(BinaryWriter writer)
    {
        // The layout is a 32-bit count followed by the Guids in list order. An empty list writes
        // just a zero count.
        writer.Write(this.Count);
        foreach (var item in this)
            writer.Write(item);
    }

    public void Unpack(BinaryReader reader)
    {
        // Unpack reads the count first, then that many Guids. Each one is appended to whatever the
        // list already holds. A count of zero or below adds nothing.
        int count = reader.ReadInt32();
        for(var i = 0; i < count; i++)
            Add(reader.ReadGuid());
    }
}

/// <summary>
/// Delete permission uses the same CanEdit&lt;Delivery&gt; check as editing.
/// </summary>
[UserTracking(typeof(Delivery))]
[EntitySecurity(CanView = typeof(CanView<Delivery>), CanEdit = typeof(CanEdit<Delivery>), CanDelete = typeof(CanEdit<Delivery>))]
public class DeliveryNotification : Entity, IPersistent, IRemotable, ILicense<LogisticsLicense>
{
    private DeliveryLink _delivery;
    private Location _location;
    private RetainedItemsList _retainedItems;

    public DeliveryLink Delivery
    {
        get { return GetValue<DeliveryLink>(typeof(DeliveryLink), ref _delivery, "Delivery"); }
        set
        {
            DeliveryNotification that = this;
            if (Equals(_delivery, value))
                return;
            var old = that.Delivery;
            SetValue<DeliveryLink>(typeof(DeliveryLink), ref _delivery, "Delivery", value);
            var @new = that.Delivery;
            OnPropertyChanged("Delivery", old, @new);
        }
    }

    public Location Location
    {
        get => GetValue<Location>(typeof(Location), ref _location, "Location");
        set
        {
            DeliveryNotification that = this;
            if (Equals(_location, value))
                return;
            var old = that.Location;
            SetValue<Location>(typeof(Location), ref _location, "Location", value);
            var @new = that.Location;
            OnPropertyChanged("Location", old, @new);
        }
    } 

    [Obsolete("Dumb")]
    public RetainedItemsList RetainedItems
    {
        get { return GetValue<RetainedItemsList>(typeof(RetainedItemsList), ref _retainedItems, "RetainedItems"); }
        set
        {
            DeliveryNotification that = this;
            // RetainedItemsList does not override Equals, so this is reference equality. A new
            // list holding the same Guids still counts as a change.
            if (Equals(_retainedItems, value))
                return;
            var old = that.RetainedItems;
            SetValue<RetainedItemsList>(typeof(RetainedItemsList), ref _retainedItems, "RetainedItems", value);
            var @new = that.RetainedItems;
            OnPropertyChanged("RetainedItems", old, @new);
        }
    }

    protected override void Init()
    {
        // Base initialisation runs before the list is assigned. The assignment goes through the
        // setter, so it raises a change event when the field held a different list.
        base.Init();
        RetainedItems = new RetainedItemsList();
    }
}
