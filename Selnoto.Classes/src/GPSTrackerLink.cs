/*
 * Defines the link object that other entities use to point at a GPSTracker. It holds the tracker's
 * ID plus properties with the same names and types as the tracker's own. The ID is chosen through
 * a code popup over GPSTracker records, which also allows new ones to be added. The remaining
 * properties are mostly read-only or hidden in the editor, so they display tracker details rather
 * than accept input.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class GPSTrackerLink : EntityLink<GPSTracker>
    {
        /// <summary>
        /// The only editable identity field. The popup lists GPSTracker records, and CanAdd lets a
        /// new tracker be created from the popup.
        /// </summary>
        private Guid fID;
        [EditorSequence(1)]
        [CodePopupEditor(typeof(GPSTracker), CanAdd = true)]
        public override Guid ID { get => GetValue(ref fID); set => SetValue(ref fID, value); }

        /// <summary>
        /// Hidden and read-only, so it is never typed in here.
        /// </summary>
        private string fDeviceID;
        [EditorSequence(2)]
        [UniqueCodeEditor(Visible = Visible.False, Editable = Editable.ReadOnly)]
        public string DeviceID { get => GetValue(ref fDeviceID); set => SetValue(ref fDeviceID, value); }

        /// <summary>
        /// Like Location below, this has no editor attributes, so it is not given a place in the
        /// editor sequence.
        /// </summary>
        private GPSTrackerTypeLink fType;
        public GPSTrackerTypeLink Type { get => GetValue(ref fType); set => SetValue(ref fType, value); }

        private GPSTrackerDeviceType fDeviceType;
        [EditorSequence(3)]
        [EnumLookupEditor(typeof(GPSTrackerDeviceType), Editable = Editable.ReadOnly)]
        public GPSTrackerDeviceType DeviceType { get => GetValue(ref fDeviceType); set => SetValue(ref fDeviceType, value); }

        private string fDescription;
        [EditorSequence(4)]
        [TextBoxEditor(Editable = Editable.ReadOnly)]
        public string Description { get => GetValue(ref fDescription); set => SetValue(ref fDescription, value); }

        #region "Counters"
        /// <summary>
        /// Everything in this region is read-only in the editor except BatteryLevel, whose
        /// DoubleEditor has no Editable setting.
        /// </summary>
        private double fHours;
        [EditorSequence(5)]
        [DoubleEditor(Editable = Editable.ReadOnly)]
        public double Hours { get => GetValue(ref fHours); set => SetValue(ref fHours, value); }

        private double fDistance;
        [EditorSequence(6)]
        [DoubleEditor(Editable = Editable.ReadOnly)]
        public double Distance { get => GetValue(ref fDistance); set => SetValue(ref fDistance, value); }

        private double fCounter1;
        [EditorSequence(7)]
        [DoubleEditor(Editable = Editable.ReadOnly)]
        public double Counter1 { get => GetValue(ref fCounter1); set => SetValue(ref fCounter1, value); }

        private double fCounter2;
        [EditorSequence(8)]
        [DoubleEditor(Editable = Editable.ReadOnly)]
        public double Counter2 { get => GetValue(ref fCounter2); set => SetValue(ref fCounter2, value); }

        private double fCounter3;
        [EditorSequence(9)]
        [DoubleEditor(Editable = Editable.ReadOnly)]
        public double Counter3 { get => GetValue(ref fCounter3); set => SetValue(ref fCounter3, value); }

        private double fCounter4;
        [EditorSequence(10)]
        [DoubleEditor(Editable = Editable.ReadOnly)]
        public double Counter4 { get => GetValue(ref fCounter4); set => SetValue(ref fCounter4, value); }

        private double fCounter5;
        [EditorSequence(11)]
        [DoubleEditor(Editable = Editable.ReadOnly)]
        public double Counter5 { get => GetValue(ref fCounter5); set => SetValue(ref fCounter5, value); }

        private double fBatteryLevel;
        [EditorSequence(12)]
        [DoubleEditor]
        public double BatteryLevel { get => GetValue(ref fBatteryLevel); set => SetValue(ref fBatteryLevel, value); }
        #endregion

        private Location fLocation;
        public Location Location { get => GetValue(ref fLocation); set => SetValue(ref fLocation, value); }
    }
}
