/*
 * Defines the stored record of one tracker's reported position and readings, plus the supporting
 * lookup and code-list types for trackers. Every property reads and writes through the base
 * Entity's GetValue/SetValue, keyed by the string from nameof, so renaming a property changes the
 * key it is stored under in that value store. GPSTrackerLocation ties each record to its tracker
 * through the Tracker link. ToString chooses between a raw-payload form and a decoded-reading
 * form. The three type entities each carry a Code and Description, and two of them have matching
 * link classes.
 */
using System;

namespace Selnoto.Classes
{
	/// <summary>
	/// One record in a tracker's history of locations, declared one-to-many against GPSTracker and
	/// tied to the GPSTrackerLicense.
	/// </summary>
	[ObmeLor.Core.Caption("Locations")]
	[ObmeLor.Core.UserTracking(typeof(GPSTracker))]
	public class GPSTrackerLocation : ObmeLor.Core.Entity, ObmeLor.Core.IPersistent, ObmeLor.Core.IRemotable, ObmeLor.Core.ILicense<GPSTrackerLicense>, ObmeLor.Core.IOneToMany<GPSTracker>
	{
		/// <summary>
		/// Returns the base value unchanged; the override exists only so the attributes can be
		/// attached.
		/// </summary>
		[ObmeLor.Core.EditorSequence(1)]
		[ObmeLor.Core.DateTimeEditor(Editable = ObmeLor.Core.Editable.Disabled, Visible = ObmeLor.Core.Visible.Default)]
		public override DateTime Created => base.Created;

		/// <summary>
		/// Link to the owning tracker, second in the editor order after Created.
		/// </summary>
		[ObmeLor.Core.EditorSequence(2)]
		public GPSTrackerLink Tracker
		{
			get => GetValue<GPSTrackerLink>(nameof(Tracker));
            set => SetValue<GPSTrackerLink>(nameof(Tracker), value);
		}

		/// <summary>
		/// ToString's decoded form reads Latitude and Longitude from this value.
		/// </summary>
		[ObmeLor.Core.EditorSequence(3)]
		public ObmeLor.Core.Location Location
        {
			get => GetValue<ObmeLor.Core.Location>(nameof(Location));
            set => SetValue<ObmeLor.Core.Location>(nameof(Location), value);
        }

		/// <summary>
		/// Kept in the editor order at position 4, after Location, even though it is marked
		/// obsolete.
		/// </summary>
		[Obsolete("Replaced with Location.Address")]
		[ObmeLor.Core.EditorSequence(4), ObmeLor.Core.TextBoxEditor]
		public string Address
		{
            get => GetValue<string>(nameof(Address));
            set => SetValue<string>(nameof(Address), value);
        }

		/// <summary>
		/// Shown with two decimals in ToString; SigfoxLocation decodes a property of the same name
		/// into the range 0 to 6.375.
		/// </summary>
		[ObmeLor.Core.EditorSequence(5), ObmeLor.Core.DoubleEditor]
		public double BatteryLevel
		{
            get => GetValue<double>(nameof(BatteryLevel));
            set => SetValue<double>(nameof(BatteryLevel), value);
        }

		[ObmeLor.Core.EditorSequence(6), ObmeLor.Core.DoubleEditor]
		public double Hours
		{
            get => GetValue<double>(nameof(Hours));
            set => SetValue<double>(nameof(Hours), value);
        }

		[ObmeLor.Core.EditorSequence(7), ObmeLor.Core.DoubleEditor]
		public double Distance
		{
            get => GetValue<double>(nameof(Distance));
            set => SetValue<double>(nameof(Distance), value);
        }

		/// <summary>
		/// Counter1 to Counter5 are five plain double fields with editor positions 8 to 12, each
		/// printed as C1 to C5 in ToString.
		/// </summary>
		[ObmeLor.Core.EditorSequence(8), ObmeLor.Core.DoubleEditor]
		public double Counter1
		{
            get => GetValue<double>(nameof(Counter1));
            set => SetValue<double>(nameof(Counter1), value);
        }

		[ObmeLor.Core.EditorSequence(9), ObmeLor.Core.DoubleEditor]
		public double Counter2
		{
            get => GetValue<double>(nameof(Counter2));
            set => SetValue<double>(nameof(Counter2), value);
        }

		[ObmeLor.Core.EditorSequence(10), ObmeLor.Core.DoubleEditor]
		public double Counter3
		{
            get => GetValue<double>(nameof(Counter3));
            set => SetValue<double>(nameof(Counter3), value);
        }

		[ObmeLor.Core.EditorSequence(11), ObmeLor.Core.DoubleEditor]
		public double Counter4
		{
            get => GetValue<double>(nameof(Counter4));
            set => SetValue<double>(nameof(Counter4), value);
        }

		[ObmeLor.Core.EditorSequence(12), ObmeLor.Core.DoubleEditor]
		public double Counter5
		{
            get => GetValue<double>(nameof(Counter5));
            set => SetValue<double>(nameof(Counter5), value);
        }

		/// <summary>
		/// DeviceID through Speed are the eight NullEditor properties; DeviceID opens both ToString
		/// forms.
		/// </summary>
		[ObmeLor.Core.NullEditor]
		public string DeviceID
		{
            get => GetValue<string>(nameof(DeviceID));
            set => SetValue<string>(nameof(DeviceID), value);
        }

		[ObmeLor.Core.NullEditor]
		public string MessageID
		{
            get => GetValue<string>(nameof(MessageID));
            set => SetValue<string>(nameof(MessageID), value);
        }

		/// <summary>
		/// A non-blank Payload switches ToString to the short form; null, empty or whitespace gives
		/// the decoded form.
		/// </summary>
		[ObmeLor.Core.NullEditor]
		public string Payload
		{
            get => GetValue<string>(nameof(Payload));
            set => SetValue<string>(nameof(Payload), value);
        }

		/// <summary>
		/// Printed only in the payload form of ToString.
		/// </summary>
		[ObmeLor.Core.NullEditor]
		public long TimeStamp
		{
            get => GetValue<long>(nameof(TimeStamp));
            set => SetValue<long>(nameof(TimeStamp), value);
        }

		/// <summary>
		/// InTrip, LastFixFailed, Heading and Speed share names and types with the fields
		/// SigfoxLocation decodes from a location message.
		/// </summary>
		[ObmeLor.Core.NullEditor]
		public bool InTrip
		{
            get => GetValue<bool>(nameof(InTrip));
            set => SetValue<bool>(nameof(InTrip), value);
        }

		[ObmeLor.Core.NullEditor]
		public bool LastFixFailed
		{
            get => GetValue<bool>(nameof(LastFixFailed));
            set => SetValue<bool>(nameof(LastFixFailed), value);
        }

		[ObmeLor.Core.NullEditor]
		public int Heading
		{
            get => GetValue<int>(nameof(Heading));
            set => SetValue<int>(nameof(Heading), value);
        }

		[ObmeLor.Core.NullEditor]
		public int Speed
		{
            get => GetValue<int>(nameof(Speed));
            set => SetValue<int>(nameof(Speed), value);
        }

		/// <summary>
		/// Example: Payload "0A1B" gives "ID {DeviceID} TimeStamp {TimeStamp} Payload 0A1B"; an
		/// empty Payload gives the long form, with latitude and longitude to four decimals and the
		/// other readings to two.
		/// </summary>
		public override string ToString()
		{
            if (!string.IsNullOrWhiteSpace(Payload))
			    return $"ID {DeviceID} TimeStamp {TimeStamp} Payload {Payload}";
            else
                return $"ID {DeviceID} Lat: {Location.Latitude:F4} Lng: {Location.Longitude:F4} Batt: {BatteryLevel:F2} Hrs: {Hours:F2} Dist: {Distance:F2} C1: {Counter1:F2} C2: {Counter2:F2} C3: {Counter3:F2} C4: {Counter4:F2} C5: {Counter5:F2}";
        }
	}

    /// <summary>
    /// Lookup definition for picking a GPSTracker.
    /// </summary>
    public class GPSTrackerLookups : ObmeLor.Core.EntityLookup<GPSTracker>
    {
		public override ObmeLor.Core.Columns<GPSTracker> DefineColumns()
        {
			// Shows the tracker's ID, Description and DeviceID.
			return ObmeLor.Core.Columns.None<GPSTracker>().Add(x => x.ID, x => x.Description, x => x.DeviceID);
        }

		public override ObmeLor.Core.Filter<GPSTracker>? DefineFilter()
        {
			// Returning null applies no filter, so every tracker is offered.
			return null;
        }

		public override ObmeLor.Core.SortOrder<GPSTracker>? DefineSortOrder()
        {
			// Trackers are listed in Description order.
			return new ObmeLor.Core.SortOrder<GPSTracker>(x => x.Description);
        }
    }
    /// <summary>
    /// Code-list entity whose view, edit and delete rights follow GPSTracker's; deleting is
    /// governed by the edit right.
    /// </summary>
    [ObmeLor.Core.EntitySecurity(CanView = typeof(ObmeLor.Core.CanView<GPSTracker>), CanEdit = typeof(ObmeLor.Core.CanEdit<GPSTracker>), CanDelete = typeof(ObmeLor.Core.CanEdit<GPSTracker>))]
	public class GPSTrackerPowerType : ObmeLor.Core.Entity, ObmeLor.Core.IRemotable, ObmeLor.Core.IPersistent, ObmeLor.Core.IMergeable, ObmeLor.Core.ILicense<GPSTrackerLicense>
	{
		/// <summary>
		/// Code comes first in the editor and is edited through a unique-code editor.
		/// </summary>
		[ObmeLor.Core.EditorSequence(1), ObmeLor.Core.UniqueCodeEditor(Visible = ObmeLor.Core.Visible.Default, Editable = ObmeLor.Core.Editable.Enabled)]
		public string Code
		{
            get => GetValue<string>(nameof(Code));
            set => SetValue<string>(nameof(Code), value);
        }

		[ObmeLor.Core.EditorSequence(2)]
		public string Description
		{
            get => GetValue<string>(nameof(Description));
            set => SetValue<string>(nameof(Description), value);
        }
    }

	/// <summary>
	/// Link to a GPSTrackerPowerType, holding its ID, Code and Description.
	/// </summary>
	public class GPSTrackerPowerTypeLink : ObmeLor.Core.EntityLink<GPSTrackerPowerType>
	{
		/// <summary>
		/// The popup is given an empty string array, and CanAdd allows adding a new power type from
		/// it.
		/// </summary>
		[ObmeLor.Core.CodePopupEditor(typeof(GPSTrackerPowerType), new string[]
		{

		}, CanAdd = true)]
		public override Guid ID
		{
            get => GetValue<Guid>(nameof(ID));
            set => SetValue<Guid>(nameof(ID), value);
        }

		/// <summary>
		/// Code and Description sit on the link beside the ID.
		/// </summary>
		[ObmeLor.Core.CodeEditor(Visible = ObmeLor.Core.Visible.Default)]
		public string Code
		{
            get => GetValue<string>(nameof(Code));
            set => SetValue<string>(nameof(Code), value);
        }

		[ObmeLor.Core.TextBoxEditor(Visible = ObmeLor.Core.Visible.Optional)]
		public string Description
		{
            get => GetValue<string>(nameof(Description));
            set => SetValue<string>(nameof(Description), value);
        }
	}
    /// <summary>
    /// Same shape and security rules as GPSTrackerPowerType.
    /// </summary>
    [ObmeLor.Core.EntitySecurity(CanView = typeof(ObmeLor.Core.CanView<GPSTracker>), CanEdit = typeof(ObmeLor.Core.CanEdit<GPSTracker>), CanDelete = typeof(ObmeLor.Core.CanEdit<GPSTracker>))]
    public class GPSTrackerConnectivityType : ObmeLor.Core.Entity, ObmeLor.Core.IRemotable, ObmeLor.Core.IPersistent, ObmeLor.Core.IMergeable, ObmeLor.Core.ILicense<GPSTrackerLicense>
	{
		[ObmeLor.Core.EditorSequence(1), ObmeLor.Core.UniqueCodeEditor(Visible = ObmeLor.Core.Visible.Default, Editable = ObmeLor.Core.Editable.Enabled)]
		public string Code
		{
            get => GetValue<string>(nameof(Code));
            set => SetValue<string>(nameof(Code), value);
        }

		[ObmeLor.Core.EditorSequence(2)]
		public string Description
		{
            get => GetValue<string>(nameof(Description));
            set => SetValue<string>(nameof(Description), value);
        }
    }

	/// <summary>
	/// Same shape as GPSTrackerPowerTypeLink, pointing at GPSTrackerConnectivityType.
	/// </summary>
	public class GPSTrackerConnectivityTypeLink : ObmeLor.Core.EntityLink<GPSTrackerConnectivityType>
	{
		[ObmeLor.Core.CodePopupEditor(typeof(GPSTrackerConnectivityType), new string[]
		{

		}, CanAdd = true)]
		public override Guid ID
		{
            get => GetValue<Guid>(nameof(ID));
            set => SetValue<Guid>(nameof(ID), value);
        }

		[ObmeLor.Core.CodeEditor(Visible = ObmeLor.Core.Visible.Default)]
		public string Code
		{
            get => GetValue<string>(nameof(Code));
            set => SetValue<string>(nameof(Code), value);
        }

		[ObmeLor.Core.TextBoxEditor(Visible = ObmeLor.Core.Visible.Optional)]
		public string Description
		{
            get => GetValue<string>(nameof(Description));
            set => SetValue<string>(nameof(Description), value);
        }
    }
    /// <summary>
    /// Third code-list entity with the same Code and Description fields and security rules.
    /// </summary>
    [ObmeLor.Core.EntitySecurity(CanView = typeof(ObmeLor.Core.CanView<GPSTracker>), CanEdit = typeof(ObmeLor.Core.CanEdit<GPSTracker>), CanDelete = typeof(ObmeLor.Core.CanEdit<GPSTracker>))]
    public class GPSTrackerLocationType : ObmeLor.Core.Entity, ObmeLor.Core.IRemotable, ObmeLor.Core.IPersistent, ObmeLor.Core.IMergeable, ObmeLor.Core.ILicense<GPSTrackerLicense>
	{
		[ObmeLor.Core.EditorSequence(1), ObmeLor.Core.UniqueCodeEditor(Visible = ObmeLor.Core.Visible.Default, Editable = ObmeLor.Core.Editable.Enabled)]
		public string Code
		{
            get => GetValue<string>(nameof(Code));
            set => SetValue<string>(nameof(Code), value);
        }

		[ObmeLor.Core.EditorSequence(2)]
		public string Description
		{
            get => GetValue<string>(nameof(Description));
            set => SetValue<string>(nameof(Description), value);
        }
	}
}
