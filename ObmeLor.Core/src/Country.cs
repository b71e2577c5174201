/*
 * Defines a three-level place hierarchy of countries, states and localities, each a persistent
 * entity paired with a link class that refers to it by ID and carries its code and name. A state
 * holds a link to its country and a locality a link to its state, both marked with a cascading
 * delete relationship. LocalitySummary is an automatic entity whose rows come from the generator's
 * union of the three tables, flattened into one shape with a parent ID and a type. Address
 * combines free-text street, city, state and post code with a locality link, a location and a
 * geofence, and AddressLookup stores an address string with coordinates.
 */
using System;

namespace ObmeLor.Core;

/// <summary>
/// Refers to a Country by ID; ID has a null editor and Code is marked disabled here, whereas
/// Country itself edits Code through an enabled unique-code editor.
/// </summary>
public class CountryLink : EntityLink<Country>
{
    private Guid _iD;
    [NullEditor]
    public override Guid ID
    {
        get => _iD;
        set => SetField(ref _iD, value);
    }

    private string _Code = "";
    [CodeEditor(Editable=Editable.Disabled)]
    [EditorSequence(1)]
    public string Code
    {
        get { return _Code; }
        set { SetField(ref _Code, value); }
    }

    private string _Name = "";
    [Caption("Country")]
    [EditorSequence(2)]
    public string Name
    {
        get { return _Name; }
        set { SetField(ref _Name, value); }
    }
}

public class Country : Entity, IRemotable, IPersistent
{
    static Country()
    {
        DefaultColumns.Add<State>(x => x.Code, 100);
        DefaultColumns.Add<Country>(x => x.Name, caption: "Country");
    }

    private string _Code = "";

    [UniqueCodeEditor(Editable = Editable.Enabled),
     EditorSequence(1)]
    public string Code
    {
        get { return _Code; }
        set { SetField(ref _Code, value); }
    }

    private string _Name = "";

    [Caption("Country"), EditorSequence(2)]
    public string Name
    {
        get { return _Name; }
        set { SetField(ref _Name, value); }
    }
}

/// <summary>
/// Refers to a State by ID, chosen through a lookup over State, and also holds a nested country
/// link that has a null editor.
/// </summary>
public class StateLink : EntityLink<State>
{
    private Guid _iD;
    [LookupEditor(typeof(State))]
    public override Guid ID
    {
        get => _iD;
        set => SetField(ref _iD, value);
    }
    
    private CountryLink _country;
    [NullEditor]
    public CountryLink Country => InitializeField(ref _country);

    private string _Code = "";
    [CodeEditor(Editable=Editable.Disabled)]
    [EditorSequence(1)]
    public string Code
    {
        get { return _Code; }
        set { SetField(ref _Code, value); }
    }

    private string _Name = "";
    [Caption("State")]
    [EditorSequence(2)]
    public string Name
    {
        get { return _Name; }
        set { SetField(ref _Name, value); }
    }
}

public class State : Entity, IRemotable, IPersistent
{
    static State()
    {
        DefaultColumns.Add<State>(x => x.Code, 100);
        DefaultColumns.Add<State>(x => x.Name, caption: "State");
    }

    /// <summary>
    /// Each state belongs to one country through this link, declared with a cascading delete action
    /// toward that country.
    /// </summary>
    private CountryLink _country;
    [EntityRelationship(DeleteAction.Cascade),
     EditorSequence(1)]
    public CountryLink Country => InitializeField(ref _country);

    private string _Code = "";
    [UniqueCodeEditor(Editable = Editable.Enabled),
     EditorSequence(2)]
    public string Code
    {
        get { return _Code; }
        set { SetField(ref _Code, value); }
    }

    private string _Name = "";
    [EditorSequence(3)]
    public string Name
    {
        get { return _Name; }
        set { SetField(ref _Name, value); }
    }
}

public class LocalityLink : EntityLink<Locality>
{
    private Guid _iD;
    public override Guid ID
    {
        get => _iD;
        set => SetField(ref _iD, value);
    }
    
    private StateLink _state = null;
    [EditorSequence(1)]
    public StateLink State => InitializeField(ref _state);

    private string _Name = "";
    [EditorSequence(3)]
    public string Name
    {
        get { return _Name; }
        set { SetField(ref _Name, value); }
    }

    private string _PostCode = "";
    [EditorSequence(4)]
    public string PostCode
    {
        get { return _PostCode; }
        set { SetField(ref _PostCode, value); }
    }
}

/// <summary>
/// A town or suburb named within a state; its post code also serves as its code in LocalitySummary.
/// </summary>
public class Locality : Entity, IRemotable, IPersistent
{
    static Locality()
    {
        DefaultColumns.Add<Locality>(x => x.Name, caption: "Locality");
        DefaultColumns.Add<Locality>(x => x.PostCode, 100);
    }

    private StateLink _state = null;
    [EntityRelationship(DeleteAction.Cascade),
     EditorSequence(1)]
    public StateLink State => InitializeField(ref _state);

    private string _Name = "";
    [EditorSequence(3)]
    public string Name
    {
        get { return _Name; }
        set { SetField(ref _Name, value); }
    }

    private string _PostCode = "";
    [EditorSequence(4)]
    public string PostCode
    {
        get { return _PostCode; }
        set { SetField(ref _PostCode, value); }
    }
}

/// <summary>
/// Builds LocalitySummary rows as a union of three tables, mapping each table's fields or constants
/// onto ILocalitySummary so every row has the same columns.
/// </summary>
public class LocalitySummaryGenerator : AutoEntityUnionGenerator<ILocalitySummary>
{
    protected override void Configure()
    {
        // Locality rows point at their state through ParentID and take state and country codes and
        // names from the linked records; the post code fills both LocalityCode and Code, so post
        // code 3000 in state VIC gives Code "3000", StateCode "VIC" and Type Locality.
        AddTable<Locality>()
            .AliasField(x => x.ParentID, x => x.State.ID)
            .AliasField(x => x.CountryCode, x => x.State.Country.Code)
            .AliasField(x => x.CountryName, x => x.State.Country.Name)
            .AliasField(x => x.StateCode, x => x.State.Code)
            .AliasField(x => x.StateName, x => x.State.Name)
            .AliasField(x => x.LocalityCode, x => x.PostCode)
            .AliasField(x => x.LocalityName, x => x.Name)
            .AliasField(x => x.Code, x => x.PostCode)
            .AddConstant(x => x.Type, LocalityType.Locality);
        
        // State rows point at their country; the locality columns are blank constants so these
        // rows line up with locality rows.
        AddTable<State>()
            .AliasField(x => x.ParentID, x => x.Country.ID)
            .AliasField(x => x.CountryCode, x => x.Country.Code)
            .AliasField(x => x.CountryName, x => x.Country.Name)
            .AliasField(x => x.StateCode, x => x.Code)
            .AliasField(x => x.StateName, x => x.Name)
            .AddConstant(x => x.LocalityCode, "")
            .AddConstant(x => x.LocalityName, "")
            .AddConstant(x => x.Type, LocalityType.State);
        
        // Country rows are the roots: ParentID is Guid.Empty and all state and locality columns
        // are blank, so following ParentID from a locality reaches its state, then its country,
        // then Guid.Empty.
        AddTable<Country>()
            .AddConstant(x => x.ParentID, Guid.Empty)
            .AliasField(x => x.CountryCode, x => x.Code)
            .AliasField(x => x.CountryName, x => x.Name)
            .AddConstant(x => x.StateCode, "")
            .AddConstant(x => x.StateName, "")
            .AddConstant(x => x.LocalityCode, "")
            .AddConstant(x => x.LocalityName, "")
            .AddConstant(x => x.Type, LocalityType.Country);
            
    }

    /// <summary>
    /// Returns false for this union; only the ID column is declared as identifying a row, and the
    /// other columns may repeat between rows.
    /// </summary>
    public override bool Distinct
    {
        get
        {
            return false;
        }
    }

    public override Column<ILocalitySummary>[] IDColumns => Columns.None<ILocalitySummary>()
        .Add(x => x.ID)
        .ToArray();
}

/// <summary>
/// Flattened read shape of the union; Type records which of the three tables a row came from and so
/// which level columns hold blanks.
/// </summary>
[AutoEntity(typeof(LocalitySummaryGenerator))]
public class LocalitySummary : Entity, IRemotable, IPersistent, ILocalitySummary
{
    static LocalitySummary()
    {
        DefaultColumns.Add<LocalitySummary>(x => x.Name, caption: "Locality");
        DefaultColumns.Add<LocalitySummary>(x => x.Code, 100, caption: "Code");
    }
    
    private Guid _parentId;
    [NullEditor]
    public Guid ParentID
    {
        get => _parentId;
        set => SetField(ref _parentId, value);
    }
    
    private LocalityType _type;
    [NullEditor]
    public LocalityType Type
    {
        get => _type;
        set => SetField(ref _type, value);
    }
    
    private string _Name = "";
    [EditorSequence(1)]
    public string Name
    {
        get { return _Name; }
        set { SetField(ref _Name, value); }
    }

    private string _Code = "";
    [EditorSequence(2)]
    public string Code
    {
        get { return _Code; }
        set { SetField(ref _Code, value); }
    }
    
    private string _CountryCode = "";
    [EditorSequence(3)]
    public string CountryCode
    {
        get { return _CountryCode; }
        set { SetField(ref _CountryCode, value); }
    }

    private string _CountryName = "";
    [EditorSequence(4)]
    public string CountryName
    {
        get { return _CountryName; }
        set { SetField(ref _CountryName, value); }
    }

    private string _StateCode = "";
    [EditorSequence(5)]
    public string StateCode
    {
        get { return _StateCode; }
        set { SetField(ref _StateCode, value); }
    }

    private string _StateName = "";
    [EditorSequence(6)]
    public string StateName
    {
        get { return _StateName; }
        set { SetField(ref _StateName, value); }
    }

    private string _LocalityCode = "";
    [EditorSequence(7)]
    public string LocalityCode
    {
        get { return _LocalityCode; }
        set { SetField(ref _LocalityCode, value); }
    }

    private string _LocalityName = "";
    [EditorSequence(8)]
    public string LocalityName
    {
        get { return _LocalityName; }
        set { SetField(ref _LocalityName, value); }
    }
}   

/// <summary>
/// A postal address held inside another entity, with both free-text parts and a structured locality
/// link.
/// </summary>
public class Address : EnclosedEntity, IPersistent, IRemotable
{
    private string _Street = "";
    [EditorSequence(1), MemoEditor]
    public string Street
    {
        get { return _Street; }
        set { SetField(ref _Street, value); }
    }

    private string _City = "";
    private LocalityLink _locality;
    
    [EditorSequence(2)]
    public LocalityLink Locality => InitializeField(ref _locality);

    /// <summary>
    /// The getter forwards to Locality, so code still using LocalityLink reads the same link
    /// object.
    /// </summary>
    [Obsolete("Replaced with Locality"),
     ObsoleteProperty(nameof(Locality))]
    public LocalityLink LocalityLink
    {
        get
        {
            return Locality;
        }
        set
        {
            if (Equals(LocalityLink, value)) return;
            OnPropertyChanged(nameof(LocalityLink), LocalityLink, LocalityLink);
        }
    }
     
    /// <summary>
    /// City shares EditorSequence 2 with Locality.
    /// </summary>
    [EditorSequence(2), TextBoxEditor]
    public string City
    {
        get { return _City; }
        set { SetField(ref _City, value); }
    }

    /// <summary>
    /// Supplies the combo choices for State as a fixed list of Australian state and territory
    /// names, each using the same text for both arguments of AddValue.
    /// </summary>
    class StateLookups : LookupGenerator<object>
    {
        public StateLookups(object[] items) : base(items)
        {
            AddValue("Australian Capital Territory", "Australian Capital Territory");
            AddValue("New South Wales", "New South Wales");
            AddValue("Northern Territory", "Northern Territory");
            AddValue("Queensland", "Queensland");
            AddValue("South Australia", "South Australia");
            AddValue("Tasmania", "Tasmania");
            AddValue("Victoria", "Victoria");
            AddValue("Western Australia", "Western Australia");
        }
    }

    /// <summary>
    /// A plain string filled from the combo above, separate from the State entity and from
    /// Locality.State.
    /// </summary>
    private string _State = "";

    [EditorSequence(3), ComboLookupEditor(typeof(StateLookups))]
    public string State
    {
        get { return _State; }
        set { SetField(ref _State, value); }
    }

    private string _PostCode = "";

    [EditorSequence(4), CodeEditor(Editable = Editable.Enabled)]
    public string PostCode
    {
        get { return _PostCode; }
        set { SetField(ref _PostCode, value); }
    }
    
    private Location _location;
    [NullEditor]
    public Location Location => InitializeField(ref _location);
    
    /// <summary>
    /// Kept as a string with a null editor; its format is not interpreted in this class.
    /// </summary>
    private string _geofence = "";
    [NullEditor]
    public string Geofence
    {
        get => _geofence;
        set => SetField(ref _geofence, value);
    }

    /// <summary>
    /// Copies street, city, state, post code and location from another address; Locality and
    /// Geofence are not copied.
    /// </summary>
    public void CopyFrom(Address address)
    {
        Street = address.Street;
        City = address.City;
        State = address.State;
        PostCode = address.PostCode;
        Location.CopyFrom(address.Location);
    }
}

/// <summary>
/// Pairs a free-text address with latitude and longitude, both starting at 0; it is tracked under
/// "Core Functionality" and tied to CoreLicense.
/// </summary>
[UserTracking("Core Functionality")]
public class AddressLookup : Entity, IPersistent, IRemotable, ILicense<CoreLicense>
{
    private string _Address = "";

    public string Address
    {
        get { return _Address; }
        set { SetField(ref _Address, value); }
    }

    private double _lat = 0;

    public double Latitude
    {
        get => _lat;
        set => SetField(ref _lat, value);
    }

    private double _long = 0;

    public double Longitude
    {
        get => _long;
        set => SetField(ref _long, value);
    }
}
