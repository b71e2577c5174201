/*
 * Defines a parcel within a consignment, holding a link to that consignment and a text
 * description. Its view, edit and delete rights follow the rights on Consignment.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Deleting a parcel checks CanEdit&lt;Consignment&gt;, so the same check governs both editing
    /// and deleting.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<Consignment>), CanEdit = typeof(CanEdit<Consignment>), CanDelete = typeof(CanEdit<Consignment>))]
    [UserTracking(typeof(Delivery))]
    public class ConsignmentParcel : Entity, IRemotable, IPersistent, ILicense<LogisticsLicense>
    {

        [NullEditor]
        public ConsignmentLink Consignment
        {
            get { return GetValue<ConsignmentLink>(nameof(Consignment)); }
            set
            {
                // Returning early on an equal value skips both the write and the change
                // notification. Reading the old value before SetValue lets OnPropertyChanged
                // report both values.
                if (Equals(Consignment, value)) return;
                var from = Consignment;
                SetValue(nameof(Consignment), value);
                OnPropertyChanged(nameof(Consignment), from, Consignment);
            }
        }

        [EditorSequence(1)]
        [TextBoxEditor]
        public string Description
        {
            get { return GetValue<string>(nameof(Description)); }
            set
            {
                if (Description == value) return;
                var from = Description;
                SetValue(nameof(Description), value);
                OnPropertyChanged(nameof(Description), from, Description);
            }
        }
    }
}
