/*
 * Holds the global settings for reading from a V6 database: connection details, import switches,
 * units and scales, and one SQL query per material category. Every property stores its value
 * through the base class's `GetValue` and `SetValue`, passing the backing field by reference
 * together with the property name. A setter returns early when the value is unchanged, and
 * otherwise raises `OnPropertyChanged` with the old and new values. `EditorSequence` attributes
 * order the fields on an editor and group the later ones into named pages ("Profiles", "Gaskets",
 * "Components", "Glass", "Labour"). `AsConnectionString` turns the first four fields into a
 * connection string. `CanImport` combines an on/off flag, a permission check and a job-number or
 * source-reference test to decide whether one job may be imported.
 */
using System;
using System.Linq;
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class V6Settings : BaseObject, IGlobalConfigurationSettings
{
    private string _server;
    
    [TextBoxEditor]
    [EditorSequence(1)]
    public string Server
    {
        // Reads go through `GetValue` rather than the bare field, so the name string passed here
        // must match the property name that `SetValue` and `OnPropertyChanged` use.
        get { return GetValue(typeof(string), ref _server, "Server"); }
        set
        {
            V6Settings x = this;
            // The ordinal comparison makes the check exact and case-sensitive, so "Srv1" to "srv1"
            // counts as a change, while re-assigning the same text stores nothing and raises no
            // event.
            if (String.Equals(_server, value, StringComparison.Ordinal)) return;
            // The old value is read through the getter before `SetValue` runs, so the change event
            // can report both the before value (`e`) and the after value (`s`); reading it
            // afterwards would yield the new value twice.
            object e = x.Server;
            SetValue(typeof(string), ref _server, "Server", value);
            object s = x.Server;
            // Raised only after the store completes, so listeners that read `Server` see the new
            // value.
            OnPropertyChanged("Server", e, s);
        }
    }

    private string _database;
    
    [TextBoxEditor]
    [EditorSequence(2)]
    public string Database
    {
        get { return GetValue(typeof(string), ref _database, "Database"); }
        set
        {
            V6Settings x = this;
            if (String.Equals(_database, value, StringComparison.Ordinal)) return;
            object e = x.Database;
            SetValue(typeof(string), ref _database, "Database", value);
            object s = x.Database;
            OnPropertyChanged("Database", e, s);
        }
    }

    private string _userID;

    [TextBoxEditor]
    [EditorSequence(3)]
    public string UserID
    {
        get { return GetValue(typeof(string), ref _userID, "UserID"); }
        set
        {
            V6Settings x = this;
            if (String.Equals(_userID, value, StringComparison.Ordinal)) return;
            object e = x.UserID;
            SetValue(typeof(string), ref _userID, "UserID", value);
            object s = x.UserID;
            OnPropertyChanged("UserID", e, s);
        }
    }

    private string _password;
    
    /// <summary>
    /// Same store pattern as the other text fields; only the editor attribute differs from
    /// `UserID`.
    /// </summary>
    [PasswordEditor]
    [EditorSequence(4)]
    public string Password
    {
        get { return GetValue(typeof(string), ref _password, "Password"); }
        set
        {
            V6Settings x = this;
            if (String.Equals(_password, value, StringComparison.Ordinal)) return;
            object e = x.Password;
            SetValue(typeof(string), ref _password, "Password", value);
            object s = x.Password;
            OnPropertyChanged("Password", e, s);
        }
    }

    /// <summary>
    /// Chooses between SQL login and Windows authentication. Null values interpolate as empty text,
    /// so an unset `Server` yields "server=;".
    /// </summary>
    public string AsConnectionString()
    {
        // Either credential alone switches to a SQL login. For example, `UserID` "" with
        // `Password` "p1" gives "user id=;password=p1" rather than integrated security.
        if (!String.IsNullOrWhiteSpace(UserID)
            || !String.IsNullOrWhiteSpace(Password)
        ) return $"server={Server};database={Database};integrated security=false;user id={UserID};password={Password}";
        // Reached only when both `UserID` and `Password` are null, empty or whitespace, so no
        // credentials are written.
        return $"server={Server};database={Database};integrated security=SSPI;";

    }
   
    private V6ProjectType _importProjects;
    
    [EnumLookupEditor(typeof(V6ProjectType))]
    [Caption("Import Projects")]
    [EditorSequence(5)]
    public V6ProjectType ImportProjects
    {
        get { return GetValue(typeof(V6ProjectType), ref _importProjects, "ImportProjects"); }
        set
        {
            V6Settings x = this;
            // Enum values compare by their underlying number with `==`, so no culture or case
            // rules apply here.
            if (_importProjects == value) return;
            object e = x.ImportProjects;
            SetValue(typeof(V6ProjectType), ref _importProjects, "ImportProjects", value);
            object s = x.ImportProjects;
            OnPropertyChanged("ImportProjects", e, s);
        }
    }

    private bool _useV6QuoteNumber;

    [CheckBoxEditor]
    [EditorSequence(6)]
    public bool UseV6QuoteNumber
    {
        get { return GetValue(typeof(bool), ref _useV6QuoteNumber, "UseV6QuoteNumber"); }
        set
        {
            V6Settings x = this;
            if (_useV6QuoteNumber == value) return;
            object e = x.UseV6QuoteNumber;
            SetValue(typeof(bool), ref _useV6QuoteNumber, "UseV6QuoteNumber", value);
            object s = x.UseV6QuoteNumber;
            OnPropertyChanged("UseV6QuoteNumber", e, s);
        }
    }
    
    private string _projectPrefix;
    
    /// <summary>
    /// The editor shows the prefix but never lets a user edit it, so its value has to be assigned
    /// in code. `CanImport` uses it when `UseV6QuoteNumber` is on.
    /// </summary>
    [CodeEditor(Editable = Editable.Never)]
    [Caption("Job Prefix")]
    [EditorSequence(7)]
    public string ProjectPrefix
    {
        get { return GetValue(typeof(string), ref _projectPrefix, "ProjectPrefix"); }
        set
        {
            V6Settings x = this;
            if (String.Equals(_projectPrefix, value, StringComparison.Ordinal)) return;
            object e = x.ProjectPrefix;
            SetValue(typeof(string), ref _projectPrefix, "ProjectPrefix", value);
            object s = x.ProjectPrefix;
            OnPropertyChanged("ProjectPrefix", e, s);
        }
    }

    private bool _importBoms;
    
    [CheckBoxEditor]
    [Caption("Import BOMs")]
    [EditorSequence(8)]
    public bool ImportBoms
    {
        get { return GetValue(typeof(bool), ref _importBoms, "ImportBoms"); }
        set
        {
            V6Settings x = this;
            if (_importBoms == value) return;
            object e = x.ImportBoms;
            SetValue(typeof(bool), ref _importBoms, "ImportBoms", value);
            object s = x.ImportBoms;
            OnPropertyChanged("ImportBoms", e, s);
        }
    }

    private bool _importRequis;
    
    [CheckBoxEditor]
    [Caption("Import Requis")]
    [EditorSequence(9)]
    public bool ImportRequis
    {
        get { return GetValue(typeof(bool), ref _importRequis, "ImportRequis"); }
        set
        {
            V6Settings x = this;
            if (_importRequis == value) return;
            object e = x.ImportRequis;
            SetValue(typeof(bool), ref _importRequis, "ImportRequis", value);
            object s = x.ImportRequis;
            OnPropertyChanged("ImportRequis", e, s);
        }
    }

    private V6DesignType _importDesigns;
    
    [EnumLookupEditor(typeof(V6DesignType))]
    [Caption("Import Designs")]
    [EditorSequence(10)]
    public V6DesignType ImportDesigns
    {
        get { return GetValue(typeof(V6DesignType), ref _importDesigns, "ImportDesigns"); }
        set
        {
            V6Settings x = this;
            if (_importDesigns == value) return;
            object e = x.ImportDesigns;
            SetValue(typeof(V6DesignType), ref _importDesigns, "ImportDesigns", value);
            object s = x.ImportDesigns;
            OnPropertyChanged("ImportDesigns", e, s);
        }
    }

    /// <summary>
    /// The backing field starts with this report name, so a new settings object has a non-null
    /// `DesignReport` before anything is assigned.
    /// </summary>
    private string _designReport = "CAP38 Fabr Extn Assm.qr";

    [TextBoxEditor]
    [Caption("Design Report")]
    [EditorSequence(11)]
    public string DesignReport
    {
        get { return GetValue(typeof(string), ref _designReport, "DesignReport"); }
        set
        {
            V6Settings x = this;
            if (String.Equals(_designReport, value, StringComparison.Ordinal)) return;
            object e = x.DesignReport;
            SetValue(typeof(string), ref _designReport, "DesignReport", value);
            object s = x.DesignReport;
            OnPropertyChanged("DesignReport", e, s);
        }
    }

    /// <summary>
    /// Starts as an array of ten null slots. The property has no editor attributes, unlike the
    /// fields above it.
    /// </summary>
    private V6ReportParameter[] _reportParameters = new V6ReportParameter[10];
    public V6ReportParameter[] ReportParameters
    {
        get { return GetValue(typeof(V6ReportParameter[]), ref _reportParameters, "ReportParameters"); }
        set
        {
            V6Settings x = this;
            // `Object.Equals` on two arrays compares references. Changing an element inside the
            // current array therefore raises no change event; only assigning a different array
            // instance does.
            if (Object.Equals(_reportParameters, value)) return;
            object e = x.ReportParameters;
            SetValue(typeof(V6ReportParameter[]), ref _reportParameters, "ReportParameters", value);
            object s = x.ReportParameters;
            OnPropertyChanged("ReportParameters", e, s);
        }
    }
    
    private string _packetTemplate;
    
    /// <summary>
    /// Hidden from the editor and not editable, so this template is reachable only through code.
    /// </summary>
    [CodeEditor(Visible = Visible.Never, Editable = Editable.Never)]
    [EditorSequence(12)]
    public string PacketTemplate
    {
        get { return GetValue(typeof(string), ref _packetTemplate, "PacketTemplate"); }
        set
        {
            V6Settings x = this;
            if (String.Equals(_packetTemplate, value, StringComparison.Ordinal)) return;
            object e = x.PacketTemplate;
            SetValue(typeof(string), ref _packetTemplate, "PacketTemplate", value);
            object s = x.PacketTemplate;
            OnPropertyChanged("PacketTemplate", e, s);
        }
    }
    
    private ProductDimensionUnitLink _profileUom;
    
    /// <summary>
    /// The two-argument `EditorSequence` puts this field first on the "Profiles" page. The lookup
    /// limits choices to units that measure length only.
    /// </summary>
    [EditorSequence("Profiles", 1)]
    [Caption("Unit")]
    [LookupDefinition(typeof(ProfileUomLookup))]
    public ProductDimensionUnitLink ProfileUom
    {
        get { return GetValue(typeof(ProductDimensionUnitLink), ref _profileUom, "ProfileUom"); }
        set
        {
            V6Settings x = this;
            // Link values are compared with `Object.Equals`, which defers to the link type's own
            // `Equals` when it has one; two nulls count as equal, so clearing an already empty
            // unit raises no event.
            if (Object.Equals(_profileUom, value)) return;
            object e = x.ProfileUom;
            SetValue(typeof(ProductDimensionUnitLink), ref _profileUom, "ProfileUom", value);
            object s = x.ProfileUom;
            OnPropertyChanged("ProfileUom", e, s);
        }
    }
    
    private V6Measurement _profileMeasurement;
    
    [EditorSequence("Profiles", 2)]
    [Caption("Scale")]
    [EnumLookupEditor(typeof(V6Measurement))]
    public V6Measurement ProfileMeasurement
    {
        get { return GetValue(typeof(V6Measurement), ref _profileMeasurement, "ProfileMeasurement"); }
        set
        {
            V6Settings x = this;
            if (_profileMeasurement == value) return;
            object e = x.ProfileMeasurement;
            SetValue(typeof(V6Measurement), ref _profileMeasurement, "ProfileMeasurement", value);
            object s = x.ProfileMeasurement;
            OnPropertyChanged("ProfileMeasurement", e, s);
        }
    }
    
    private string _bomProfilesSQL;
    
    [EditorSequence("Profiles", 3)]
    [MemoEditor(Height = 200)]
    [Security(typeof(SecurityDescriptors.ViewV6SQL))]
    [Caption("BOM")]
    public string BOMProfilesSQL
    {
        get { return GetValue(typeof(string), ref _bomProfilesSQL, "BOMProfilesSQL"); }
        set
        {
            V6Settings x = this;
            if (String.Equals(_bomProfilesSQL, value, StringComparison.Ordinal)) return;
            object e = x.BOMProfilesSQL;
            SetValue(typeof(string), ref _bomProfilesSQL, "BOMProfilesSQL", value);
            object s = x.BOMProfilesSQL;
            OnPropertyChanged("BOMProfilesSQL", e, s);
        }
    }
    
    private string _designProfilesSQL;
    
    [EditorSequence("Profiles", 4)]
    [MemoEditor(Height = 200)]
    [Security(typeof(SecurityDescriptors.ViewV6SQL))]
    [Caption("Design")]
    public string DesignProfilesSQL
    {
        get { return GetValue(typeof(string), ref _designProfilesSQL, "DesignProfilesSQL"); }
        set
        {
            V6Settings x = this;
            if (String.Equals(_designProfilesSQL, value, StringComparison.Ordinal)) return;
            object e = x.DesignProfilesSQL;
            SetValue(typeof(string), ref _designProfilesSQL, "DesignProfilesSQL", value);
            object s = x.DesignProfilesSQL;
            OnPropertyChanged("DesignProfilesSQL", e, s);
        }
    }
    
    private ProductDimensionUnitLink _gasketUom;
    
    /// <summary>
    /// Gaskets use the same length-only unit filter as profiles, through a separate lookup class.
    /// </summary>
    [EditorSequence("Gaskets", 1)]
    [Caption("Unit")]
    [LookupDefinition(typeof(GasketUomLookup))]
    public ProductDimensionUnitLink GasketUom
    {
        get { return GetValue(typeof(ProductDimensionUnitLink), ref _gasketUom, "GasketUom"); }
        set
        {
            V6Settings x = this;
            if (Object.Equals(_gasketUom, value)) return;
            object e = x.GasketUom;
            SetValue(typeof(ProductDimensionUnitLink), ref _gasketUom, "GasketUom", value);
            object s = x.GasketUom;
            OnPropertyChanged("GasketUom", e, s);
        }
    }

    private V6Measurement _gasketMeasurement;
    
    [EditorSequence("Gaskets", 2)]
    [Caption("Scale")]
    [EnumLookupEditor(typeof(V6Measurement))]
    public V6Measurement GasketMeasurement
    {
        get { return GetValue(typeof(V6Measurement), ref _gasketMeasurement, "GasketMeasurement"); }
        set
        {
            V6Settings x = this;
            if (_gasketMeasurement == value) return;
            object e = x.GasketMeasurement;
            SetValue(typeof(V6Measurement), ref _gasketMeasurement, "GasketMeasurement", value);
            object s = x.GasketMeasurement;
            OnPropertyChanged("GasketMeasurement", e, s);
        }
    }
    
    private string _gasketSQL;
    
    [EditorSequence("Gaskets", 3)]
    [MemoEditor]
    [Security(typeof(SecurityDescriptors.ViewV6SQL))]
    [Caption("Query")]
    public string GasketSQL
    {
        get { return GetValue(typeof(string), ref _gasketSQL, "GasketSQL"); }
        set
        {
            V6Settings x = this;
            if (String.Equals(_gasketSQL, value, StringComparison.Ordinal)) return;
            object e = x.GasketSQL;
            SetValue(typeof(string), ref _gasketSQL, "GasketSQL", value);
            object s = x.GasketSQL;
            OnPropertyChanged("GasketSQL", e, s);
        }
    }
    
    private ProductDimensionUnitLink _componentUom;
    
    /// <summary>
    /// Components have a unit and a query but no scale field, unlike profiles, gaskets and glass.
    /// </summary>
    [EditorSequence("Components", 1)]
    [Caption("Unit")]
    [LookupDefinition(typeof(ComponentUomLookup))]
    public ProductDimensionUnitLink ComponentUom
    {
        get { return GetValue(typeof(ProductDimensionUnitLink), ref _componentUom, "ComponentUom"); }
        set
        {
            V6Settings x = this;
            if (Object.Equals(_componentUom, value)) return;
            object e = x.ComponentUom;
            SetValue(typeof(ProductDimensionUnitLink), ref _componentUom, "ComponentUom", value);
            object s = x.ComponentUom;
            OnPropertyChanged("ComponentUom", e, s);
        }
    }
    
    private string _componentSQL;
    
    [EditorSequence("Components", 2)]
    [MemoEditor]
    [Security(typeof(SecurityDescriptors.ViewV6SQL))]
    [Caption("Query")]
    public string ComponentSQL
    {
        get { return GetValue(typeof(string), ref _componentSQL, "ComponentSQL"); }
        set
        {
            V6Settings x = this;
            if (String.Equals(_componentSQL, value, StringComparison.Ordinal)) return;
            object e = x.ComponentSQL;
            SetValue(typeof(string), ref _componentSQL, "ComponentSQL", value);
            object s = x.ComponentSQL;
            OnPropertyChanged("ComponentSQL", e, s);
        }
    }
    
    private ProductDimensionUnitLink _glassUom;
    
    /// <summary>
    /// Glass units are filtered to those with both height and width, so an area-type unit is
    /// expected here.
    /// </summary>
    [EditorSequence("Glass", 1)]
    [Caption("Unit")]
    [LookupDefinition(typeof(GlassUomLookup))]
    public ProductDimensionUnitLink GlassUom
    {
        get { return GetValue(typeof(ProductDimensionUnitLink), ref _glassUom, "GlassUom"); }
        set
        {
            V6Settings x = this;
            if (Object.Equals(_glassUom, value)) return;
            object e = x.GlassUom;
            SetValue(typeof(ProductDimensionUnitLink), ref _glassUom, "GlassUom", value);
            object s = x.GlassUom;
            OnPropertyChanged("GlassUom", e, s);
        }
    }
    
    private V6Measurement _glassMeasurement;
    
    [EditorSequence("Glass", 2)]
    [Caption("Scale")]
    [EnumLookupEditor(typeof(V6Measurement))]
    public V6Measurement GlassMeasurement
    {
        get { return GetValue(typeof(V6Measurement), ref _glassMeasurement, "GlassMeasurement"); }
        set
        {
            V6Settings x = this;
            if (_glassMeasurement == value) return;
            object e = x.GlassMeasurement;
            SetValue(typeof(V6Measurement), ref _glassMeasurement, "GlassMeasurement", value);
            object s = x.GlassMeasurement;
            OnPropertyChanged("GlassMeasurement", e, s);
        }
    }
    
    private string _glassSQL;
    
    [EditorSequence("Glass", 2)]
    [MemoEditor]
    [Security(typeof(SecurityDescriptors.ViewV6SQL))]
    [Caption("Query")]
    public string GlassSQL
    {
        get { return GetValue(typeof(string), ref _glassSQL, "GlassSQL"); }
        set
        {
            V6Settings x = this;
            if (String.Equals(_glassSQL, value, StringComparison.Ordinal)) return;
            object e = x.GlassSQL;
            SetValue(typeof(string), ref _glassSQL, "GlassSQL", value);
            object s = x.GlassSQL;
            OnPropertyChanged("GlassSQL", e, s);
        }
    }

    private string _labourSQL;
    
    /// <summary>
    /// The Labour page holds only a query, with no unit or scale.
    /// </summary>
    [EditorSequence("Labour", 1)]
    [MemoEditor]
    [Security(typeof(SecurityDescriptors.ViewV6SQL))]
    [Caption("Query")]
    public string LabourSQL
    {
        get { return GetValue(typeof(string), ref _labourSQL, "LabourSQL"); }
        set
        {
            V6Settings x = this;
            if (String.Equals(_labourSQL, value, StringComparison.Ordinal)) return;
            object e = x.LabourSQL;
            SetValue(typeof(string), ref _labourSQL, "LabourSQL", value);
            object s = x.LabourSQL;
            OnPropertyChanged("LabourSQL", e, s);
        }
    }
    
    /// <summary>
    /// Builds the filter for the profile unit picker: length must be true and width, height and
    /// quantity false. The `items` argument is not read, so the filter is the same whatever
    /// settings are passed.
    /// </summary>
    private class ProfileUomLookup : LookupDefinitionGenerator<ProductDimensionUnit, LogikalSettings>
    {
        public override Filter<ProductDimensionUnit> DefineFilter(LogikalSettings[] items)
        {
            return Filter<ProductDimensionUnit>.Where(x => x.HasLength).IsEqualTo(true)
                .And(x => x.HasWidth).IsEqualTo(false)
                .And(x => x.HasHeight).IsEqualTo(false)
                .And(x => x.HasQuantity).IsEqualTo(false);
        }
    }
    
    /// <summary>
    /// Same four conditions as `ProfileUomLookup`: length only.
    /// </summary>
    private class GasketUomLookup : LookupDefinitionGenerator<ProductDimensionUnit, LogikalSettings>
    {
        public override Filter<ProductDimensionUnit> DefineFilter(LogikalSettings[] items)
        {
            return Filter<ProductDimensionUnit>.Where(x => x.HasLength).IsEqualTo(true)
                .And(x => x.HasWidth).IsEqualTo(false)
                .And(x => x.HasHeight).IsEqualTo(false)
                .And(x => x.HasQuantity).IsEqualTo(false);
        }
    }
    
    /// <summary>
    /// Accepts units that count by quantity and have no length, width or height.
    /// </summary>
    private class ComponentUomLookup : LookupDefinitionGenerator<ProductDimensionUnit, LogikalSettings>
    {
        public override Filter<ProductDimensionUnit> DefineFilter(LogikalSettings[] items)
        {
            return Filter<ProductDimensionUnit>.Where(x => x.HasQuantity).IsEqualTo(true)
                .And(x => x.HasLength).IsEqualTo(false)
                .And(x => x.HasWidth).IsEqualTo(false)
                .And(x => x.HasHeight).IsEqualTo(false);
        }
    }
    
    /// <summary>
    /// Accepts units with both height and width and with neither length nor quantity. For example,
    /// a unit with `HasHeight` and `HasWidth` true but `HasLength` also true is rejected.
    /// </summary>
    private class GlassUomLookup : LookupDefinitionGenerator<ProductDimensionUnit, LogikalSettings>
    {
        public override Filter<ProductDimensionUnit> DefineFilter(LogikalSettings[] items)
        {
            return Filter<ProductDimensionUnit>.Where(x => x.HasHeight).IsEqualTo(true)
                .And(x => x.HasWidth).IsEqualTo(true)
                .And(x => x.HasLength).IsEqualTo(false)
                .And(x => x.HasQuantity).IsEqualTo(false);
        }
    }

    /// <summary>
    /// Runs its checks in order and returns false at the first one that fails. `enabled` is the
    /// caller's per-category switch (such as `ImportBoms`), and `TSecurity` names the permission to
    /// test.
    /// </summary>
    public bool CanImport<TSecurity>(bool enabled, Job job)
        where TSecurity : ISecurityDescriptor, new()
    {
        // Stops before any job or security lookup when the category is switched off.
        if (!enabled) return false;
        if (job == null) return false;

        // Asks `Security` whether the current context holds the permission given by the type
        // argument; this is checked before any job fields are read.
        if (!Security.IsAllowed<TSecurity>())
            return false;
        // When V6 quote numbers are used, the test is on the job number. Example: with
        // `ProjectPrefix` "Q", "Q1001" passes and "J55" fails; a blank prefix lets every job
        // through.
        if (UseV6QuoteNumber)
        {
            // `StartsWith(string)` with no comparison argument uses the current culture's rules.
            return string.IsNullOrWhiteSpace(ProjectPrefix) || job.JobNumber.StartsWith(ProjectPrefix);
        }

        // Otherwise a job passes when it has no source reference, or when the reference starts
        // with "V6:". For example, "V6:123" passes and "XL:9" fails.
        return string.IsNullOrWhiteSpace(job.SourceRef) || job.SourceRef.StartsWith("V6:");
    }
}
