/*
 * Defines a manufacturing section: a named, ordered part of a factory with an activity, a station
 * count, per-station names, a digital form and a product document type. Viewing, editing and
 * deleting a section all depend on the factory's permissions. Sections are tied to their factory
 * through a cascading delete relationship. A link type and a lookup let other records pick a
 * section. The lookup lists only sections that are not hidden, grouped by factory name and ordered
 * by Sequence. StationNamesEditor marks the StationNames field for its own editor.
 */
using System;
using System.Data;
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Deleting a section needs only the factory edit permission, because CanDelete points at
    /// CanEdit.
    /// </summary>
    [Caption("Manufacturing Sections")]
    [EntitySecurity(CanView = typeof(CanView<ManufacturingFactory>), CanEdit = typeof(CanEdit<ManufacturingFactory>), CanDelete = typeof(CanEdit<ManufacturingFactory>))]
    [UserTracking(typeof(ManufacturingPacket))]
    public class ManufacturingSection : Entity, IRemotable, IPersistent, IOneToMany<ManufacturingFactory>, ISequenceable, ILicense<ManufacturingLicense>
    {
        private ManufacturingFactoryLink FFactory;

        /// <summary>
        /// Cascade marks the factory relationship so that deleting the factory carries through to
        /// its sections.
        /// </summary>
        [EntityRelationship(DeleteAction.Cascade)]
        public ManufacturingFactoryLink Factory
        {
            get => GetValue(ref FFactory);
            set
            {
                if (!Equals(FFactory, value))
                {
                    var x = Factory;
                    SetValue(ref FFactory, value);
                    OnPropertyChanged(nameof(Factory), x, Factory);
                }
            }
        }

        private String FName;
    
        [TextBoxEditor]
        [EditorSequence(1)]
        public String Name
        {
            get => GetValue(ref FName);
            set
            {
                if (!String.Equals(FName, value))
                {
                    var x = Name;
                    SetValue(ref FName, value);
                    OnPropertyChanged(nameof(Name), x, Name);
                }
            }
        }

        private ActivityLink FActivity;

        [EditorSequence(2)]
        public ActivityLink Activity
        {
            get => GetValue(ref FActivity);
            set
            {
                if (!Equals(FActivity, value))
                {
                    var x = Activity;
                    SetValue(ref FActivity, value);
                    OnPropertyChanged(nameof(Activity), x, Activity);
                }
            }
        }

        private Int32 FStations;

        /// <summary>
        /// Stations is the station count and defaults to 1; it is not checked against how many
        /// lines StationNames has.
        /// </summary>
        [EditorSequence(3)]
        public Int32 Stations
        {
            get => GetValue(ref FStations);
            set
            {
                if (FStations == value) return;
                var x = Stations;
                SetValue(ref FStations, value);
                OnPropertyChanged(nameof(Stations), x, Stations);
            }
        }
        
        private String FStationNames;

        /// <summary>
        /// Holds one station name per line, with line N naming station N; GetStationName reads it.
        /// </summary>
        [StationNamesEditor]
        [EditorSequence(4)]
        public String StationNames
        {
            get => GetValue(ref FStationNames);
            set
            {
                if (String.Equals(FStationNames, value)) return;
                var x = StationNames;
                SetValue(ref FStationNames, value);
                OnPropertyChanged(nameof(StationNames), x, StationNames);
            }
        }

        private bool FHidden;

        [EditorSequence(5)]
        public bool Hidden
        {
            get => GetValue(ref FHidden);
            set
            {
                if (FHidden == value) return;
                var x = Hidden;
                SetValue(ref FHidden, value);
                OnPropertyChanged(nameof(Hidden), x, Hidden);
            }
        }

        private string FQualityChecks;

        [NullEditor]
        public string QualityChecks
        {
            get => GetValue(ref FQualityChecks);
            set
            {
                if (String.Equals(FQualityChecks, value))
                    return;
                var x = QualityChecks;
                SetValue(ref FQualityChecks, value);
                OnPropertyChanged(nameof(QualityChecks), x, QualityChecks);
            }
        }

        private QAFormLink FQAForm;

        [Obsolete("Replaced by DigitalForm")]
        [ObsoleteProperty(nameof(DigitalForm))]
        [NullEditor]
        public QAFormLink QAForm
        {
            get => GetValue<QAFormLink>(ref FQAForm);
            set
            {
                if (!Equals(FQAForm, value))
                {
                    var x = QAForm;
                    SetValue(ref FQAForm, value);
                    OnPropertyChanged(nameof(QAForm), x, QAForm);
                }
            }
        }
        
        private DigitalFormLink FDigitalForm;

        [EditorSequence(6)]
        public DigitalFormLink DigitalForm
        {
            get => GetValue(ref FDigitalForm);
            set
            {
                if (!Equals(FDigitalForm, value))
                {
                    var x = DigitalForm;
                    SetValue(ref FDigitalForm, value);
                    OnPropertyChanged(nameof(DigitalForm), x, DigitalForm);
                }
            }
        }

        private DocumentTypeLink FProductDocumentType;

        [EditorSequence(7)]
        [Comment("Type of Document to show on Factory Floor, pulled from the Products on the ManufacturingPacket Components")]
        public DocumentTypeLink ProductDocumentType
        {
            get => GetValue<DocumentTypeLink>(ref FProductDocumentType);
            set
            {
                if (!Equals(FProductDocumentType, value))
                {
                    var x = ProductDocumentType;
                    SetValue(ref FProductDocumentType, value);
                    OnPropertyChanged(nameof(ProductDocumentType), x, ProductDocumentType);
                }
            }
        }

        private long FSequence;

        [NullEditor]
        public long Sequence
        {
            get => GetValue(ref FSequence);
            set
            {
                if (FSequence == value) return;
                var x = Sequence;
                SetValue(ref FSequence, value);
                OnPropertyChanged(nameof(Sequence), x, Sequence);
            }
        }

        /// <summary>
        /// The constructor sets fields directly, bypassing the setters, so constructing a section
        /// raises no change notifications. A new section starts with one station and empty station
        /// names.
        /// </summary>
        public ManufacturingSection()
        {
            this.FStationNames = "";
            this.FStations = 1;
        }
        
        /// <summary>
        /// Returns the trimmed name on the given line of StationNames, counting from 1, or null
        /// when there is none. Example: with "Weld\r\nPaint\n\nPack", station 2 gives "Paint".
        /// Station 3 hits the blank line and station 5 is past the four lines, so both give null.
        /// Station 0 is rejected up front.
        /// </summary>
        public string GetStationName(int station)
        {
            if (station < 1)
                return null;
            if (String.IsNullOrWhiteSpace(StationNames))
                return null;
            // Listing "\r\n" before "\n" splits a Windows line ending as one break.
            // StringSplitOptions.None keeps blank lines, so each line index still matches its
            // station number.
            var names = StationNames.Split(new []{"\r\n","\n"}, StringSplitOptions.None);
            // A station beyond the last line falls to an empty string, which the check below turns
            // into null, just like a blank line.
            string name = station <= names.Length ? names[station - 1].Trim() : "";
            if (!String.IsNullOrEmpty(name))
                return name;
            return null;
        }
        
        public override string ToString()
        {
            // Shows the section as factory name, a colon, then section name, e.g. "Plant A:
            // Assembly".
            return $"{Factory.Name}: {Name}";
        }
    }
    
    /// <summary>
    /// Lets other records point at a section by ID, with Name carried alongside and shown disabled.
    /// </summary>
    public class ManufacturingSectionLink : EntityLink<ManufacturingSection>
    {
        private Guid FID;

        [LookupEditor(typeof(ManufacturingSection))]
        public override Guid ID
        {
            get => GetValue(ref FID);
            set
            {
                if (FID == value)
                    return;
                var x = ID;
                SetValue(ref FID, value);
                this.OnPropertyChanged(nameof(ID), x, ID);
            }
        }
        
        private String FName;
        
        [TextBoxEditor(Editable = Editable.Disabled)]
        public String Name
        {
            get => GetValue(ref FName);
            set
            {
                if (String.Equals(FName, value)) return;
                var x = Name;
                SetValue(ref FName, value);
                OnPropertyChanged(nameof(Name), x, Name);
            }
        }
    }
    
    public class ManufacturingSectionLookups : EntityLookup<ManufacturingSection>
    {
        public override Columns<ManufacturingSection> DefineColumns()
        {
            return Columns.None<ManufacturingSection>().Add(
                x => x.ID,
                x => x.Factory.Name,
                x => x.Name
            );
        }
        
        public override Filter<ManufacturingSection> DefineFilter()
        {
            // Hidden sections are left out of the lookup.
            return Filter<ManufacturingSection>.Where(x => x.Hidden).IsEqualTo(false);
        }

        public override SortOrder<ManufacturingSection> DefineSortOrder()
        {
            // Sections sort by factory name, then by Sequence within each factory.
            return new SortOrder<ManufacturingSection>(x => x.Factory.Name, SortDirection.Ascending).ThenBy(x => x.Sequence, SortDirection.Ascending);
        }
    }

    /// <summary>
    /// Marker editor type for StationNames; DoClone returns a fresh instance because the class
    /// holds no settings of its own.
    /// </summary>
    public class StationNamesEditor : BaseEditor
    {
        protected override BaseEditor DoClone()
        {
            return new StationNamesEditor();
        }
    }
    
}
