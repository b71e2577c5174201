/*
 * Defines a delivery record whose editable fields are laid out in EditorSequence order and
 * numbered through an auto-increment on Number. The static constructor registers links that tie
 * the delivery's Contact and Address to its job's contact, its job's site address and its
 * contact's address. Init subscribes to edits on the Contact link: a changed contact ID triggers a
 * query for that contact's street, city, state and post code, which overwrite Address.
 * DoPropertyChanged keeps Start, Finish and Duration consistent, using a flag to stop its own
 * writes from re-entering. DeliveryDocument joins deliveries to documents.
 */
using System;
using System.Linq;
using ObmeLor.Core;
using System.Linq.Expressions;
using System.ComponentModel;

using ObmeLor.Clients;

namespace Selnoto.Classes;

[UserTracking("Logistics")]
[Caption("Deliveries")]
public class Delivery : Entity, IPersistent, IRemotable, INumericAutoIncrement<Delivery>, IOneToMany<Assignment>, ILicense<LogisticsLicense>, IExportable, IImportable
{

    
    private int _number;
    [EditorSequence(1)]
    [IntegerEditor]
    public int Number { get => GetValue(ref _number); set => SetValue(ref _number, value); }
    
    private DeliveryTypeLink _type;
    [EditorSequence(2)]
    public DeliveryTypeLink Type { get => GetValue(ref _type); set => SetValue(ref _type, value); }
    
    /// <summary>
    /// Job is the only property marked as a required column, and it is the source for the job-based
    /// links registered in the static constructor.
    /// </summary>
    private JobLink _job;
    [EditorSequence(3)]
    [RequiredColumn]
    public JobLink Job { get => GetValue(ref _job); set => SetValue(ref _job, value); }
    
    private Address _address;
    [EditorSequence(4)]    
    public Address Address { get => GetValue(ref _address); set => SetValue(ref _address, value); }

    private ContactLink _contact;
    [EditorSequence(5)]
    public ContactLink Contact { get => GetValue(ref _contact); set => SetValue(ref _contact, value); }
    
    private string _notes;
    [EditorSequence(6)]
    [MemoEditor]
    public string Notes { get => GetValue(ref _notes); set => SetValue(ref _notes, value); }
    
    /// <summary>
    /// Deletion cascades through this relationship, and the field is read-only in the editor, so it
    /// is not set by hand there.
    /// </summary>
    private AssignmentLink _assignment;
    [EntityRelationship(DeleteAction.Cascade)]
    [EditorSequence(7)]
    [Editable(Editable.ReadOnly)]
    public AssignmentLink Assignment { get => GetValue(ref _assignment); set => SetValue(ref _assignment, value); }
    
    private EmployeeLink _employee;
    [EditorSequence(8)]
    public EmployeeLink Employee { get => GetValue(ref _employee); set => SetValue(ref _employee, value); }

    private DateTime _due;
    [DateTimeEditor]
    [EditorSequence(9)]
    public DateTime Due { get => GetValue(ref _due); set => SetValue(ref _due, value); }
    
    /// <summary>
    /// This value comes from the DeliveryDocumentCount aggregate and is read-only in the editor.
    /// </summary>
    private int _documents;
    [Aggregate(typeof(DeliveryDocumentCount))]    
    [IntegerEditor(Editable = Editable.ReadOnly)]
    public int Documents { get => GetValue(ref _documents); set => SetValue(ref _documents, value); }
    
    private DateTime _delivered;
    [TimestampEditor]
    [EditorSequence(10)]
    public DateTime Delivered { get => GetValue(ref _delivered); set => SetValue(ref _delivered, value); }

    private EmployeeLink _deliveredBy;
    [EditorSequence(11)]
    public EmployeeLink DeliveredBy { get => GetValue(ref _deliveredBy); set => SetValue(ref _deliveredBy, value); }

    private Location _location;
    [NullEditor]    
    public Location Location { get => GetValue(ref _location); set => SetValue(ref _location, value); }

    private DateTime _completed;    
    [TimestampEditor(Editable = Editable.Hide)]
    [EditorSequence(12)]
    public DateTime Completed { get => GetValue(ref _completed); set => SetValue(ref _completed, value); }
    
    private int _kanbanNumber;
    [NullEditor]
    public int KanbanNumber { get => GetValue(ref _kanbanNumber); set => SetValue(ref _kanbanNumber, value); }
    
    /// <summary>
    /// Names Number as the field the auto-increment contract fills.
    /// </summary>
    public Expression<Func<Delivery, int>> AutoIncrementField()
    {
        return x => x.Number;
    }

    public Filter<Delivery> AutoIncrementFilter()
    {
        // Returns no filter, so the contract receives no restriction from this entity.
        return null;
    }

    public int AutoIncrementDefault()
    {
        return 1;
    }

    protected override void Init()
    {
        base.Init();

        // Both handlers hang off the link objects, so they fire for edits made through Job and
        // Contact after Init has run.
        Job.PropertyEdited += Job_PropertyChanged;
        Contact.PropertyEdited += Contact_PropertyChanged;
    }

    private void Contact_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only an ID change triggers the lookup, and edits to other members of the link do
        // nothing.
        if (String.Equals(e.PropertyName, nameof(ContactLink.ID)))
        {
            ContactLink link = sender as ContactLink;
            CoreTable tab = null;
            // For an invalid link the table stays null, so the row below is null and all four
            // address parts are set to empty strings.
            if (link.IsValid())
            {
                // Only the four address columns are fetched, and the query matches on the single
                // contact ID.
                tab = new Client<Contact>().Query(Filter<Contact>.Where(x => x.ID).IsEqualTo(link.ID),
                    Columns.None<Contact>().Add(x => x.Address.Street, x => x.Address.City, x => x.Address.State, x => x.Address.PostCode));
            }

            // The first row is used; a valid ID with no matching contact also blanks the address.
            CoreRow row = tab?.Rows.FirstOrDefault();

            // Only street, city, state and post code are written here; the Address.Location
            // members are left as they were.
            Address.Street = row != null ? row.Get<Contact, string>(x => x.Address.Street) : "";
            Address.City = row != null ? row.Get<Contact, string>(x => x.Address.City) : "";
            Address.State = row != null ? row.Get<Contact, string>(x => x.Address.State) : "";
            Address.PostCode = row != null ? row.Get<Contact, string>(x => x.Address.PostCode) : "";
        }
    }

    private void Job_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
    }

    static Delivery()
    {

        // Registers Job.Contact's ID as linked to this delivery's Contact.ID.
        LinkedProperties.Register<Delivery, ContactLink, Guid>(x => x.Job.Contact, x => x.ID, x => x.Contact.ID);

        // Each of these lines pairs one member of Job.SiteAddress with the same member of
        // Delivery.Address, including the location's address text, latitude, longitude and
        // timestamp.
        LinkedProperties.Register<Delivery, Address, String>(x => x.Job.SiteAddress, x => x.Street, x => x.Address.Street);
        LinkedProperties.Register<Delivery, Address, String>(x => x.Job.SiteAddress, x => x.City, x => x.Address.City);
        LinkedProperties.Register<Delivery, Address, String>(x => x.Job.SiteAddress, x => x.PostCode, x => x.Address.PostCode);
        LinkedProperties.Register<Delivery, Address, String>(x => x.Job.SiteAddress, x => x.State, x => x.Address.State);
        LinkedProperties.Register<Delivery, Address, String>(x => x.Job.SiteAddress, x => x.Location.Address, x => x.Address.Location.Address);
        LinkedProperties.Register<Delivery, Address, double>(x => x.Job.SiteAddress, x => x.Location.Latitude, x => x.Address.Location.Latitude);
        LinkedProperties.Register<Delivery, Address, double>(x => x.Job.SiteAddress, x => x.Location.Longitude, x => x.Address.Location.Longitude);
        LinkedProperties.Register<Delivery, Address, DateTime>(x => x.Job.SiteAddress, x => x.Location.Timestamp, x => x.Address.Location.Timestamp);

        // The same eight Address members are registered again against Contact.Address, so either
        // source maps onto the same fields.
        LinkedProperties.Register<Delivery, Address, String>(x => x.Contact.Address, x => x.Street, x => x.Address.Street);
        LinkedProperties.Register<Delivery, Address, String>(x => x.Contact.Address, x => x.City, x => x.Address.City);
        LinkedProperties.Register<Delivery, Address, String>(x => x.Contact.Address, x => x.PostCode, x => x.Address.PostCode);
        LinkedProperties.Register<Delivery, Address, String>(x => x.Contact.Address, x => x.State, x => x.Address.State);
        LinkedProperties.Register<Delivery, Address, String>(x => x.Contact.Address, x => x.Location.Address, x => x.Address.Location.Address);
        LinkedProperties.Register<Delivery, Address, double>(x => x.Contact.Address, x => x.Location.Latitude, x => x.Address.Location.Latitude);
        LinkedProperties.Register<Delivery, Address, double>(x => x.Contact.Address, x => x.Location.Longitude, x => x.Address.Location.Longitude);
        LinkedProperties.Register<Delivery, Address, DateTime>(x => x.Contact.Address, x => x.Location.Timestamp, x => x.Address.Location.Timestamp);

    }

    /// <summary>
    /// Date, Start, Finish and Duration use NullEditor; Start, Finish and Duration are kept in step
    /// by DoPropertyChanged below.
    /// </summary>
    private DateTime _date;
    [NullEditor]
    public DateTime Date { get => GetValue(ref _date); set => SetValue(ref _date, value); }
    
    private TimeSpan _start;
    [NullEditor]
    public TimeSpan Start { get => GetValue(ref _start); set => SetValue(ref _start, value); }

    private TimeSpan _finish;
    [NullEditor]
    public TimeSpan Finish { get => GetValue(ref _finish); set => SetValue(ref _finish, value); }

    // Avoid recursion when updating
    private bool bChanging = false;
    /// <summary>
    /// The base call runs before the guard, so nested changes made here still pass through it. For
    /// example, with Start 09:00 and Duration 1:00, setting Start to 10:00 sets Finish to 11:00;
    /// that nested Finish change returns early because the flag is set.
    /// </summary>
    protected override void DoPropertyChanged(string name, object before, object after)
    {
        base.DoPropertyChanged(name, before, after);

        if (bChanging)
            return;
        
        bChanging = true;

        if (name.Equals(nameof(Start)))
        {
            // The name check means after holds a TimeSpan here, so the cast is to the property's
            // own type.
            Finish = ((TimeSpan)after).Add(Duration);
        }
        else if (name.Equals(nameof(Finish)))
        {
            // Finish 11:00 with Start 09:00 gives a Duration of 2:00; a Finish earlier than Start
            // gives a negative Duration.
            Duration = ((TimeSpan)after).Subtract(Start);
        }
        else if (name.Equals(nameof(Duration)))
        {
            // Finish is derived from the new Duration and the current Start.
            Finish = Start.Add((TimeSpan)after);
        }
        bChanging = false;
    }
    
    private TimeSpan _duration;
    [NullEditor]
    public TimeSpan Duration { get => GetValue(ref _duration); set => SetValue(ref _duration, value); }
}

/// <summary>
/// Viewing requires CanView on Delivery, while editing and deleting both require CanEdit on
/// Delivery.
/// </summary>
[EntitySecurity(CanView = typeof(CanView<Delivery>), CanEdit = typeof(CanEdit<Delivery>), CanDelete = typeof(CanEdit<Delivery>))]
[UserTracking(typeof(Delivery))]
public class DeliveryDocument : EntityDocument<DeliveryLink>, IManyToMany<Delivery, Document>, ILicense<LogisticsLicense>
{
    
}
