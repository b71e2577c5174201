/*
 * Holds the global settings for bringing projects, BOMs, requisitions and designs in from Logikal.
 * The settings cover a per-section update mode, SQL query text, units, scale expressions and
 * finish treatment types. Each property passes its backing field by ref, with its name, to the
 * GetValue and SetValue methods inherited from BaseObject. Its attributes pick the editor,
 * sequence, caption and, for most SQL-related members, the ViewLogikalSQL security descriptor.
 * IgnoreStyles filters a style code against a configured list, and CanImport decides whether an
 * import may run for a given job. The constructor seeds the scale, style, update-mode and image
 * defaults.
 */
using System.Linq;
using ObmeLor.Core;
using ObmeLor.Configuration;
using Selnoto.Classes.SecurityDescriptors;

namespace Selnoto.Classes
{
    public class LogikalSettings : BaseObject, IGlobalConfigurationSettings
    {
        /// <summary>
        /// Lookup source for the four finish treatment-type properties. DefineFilter ignores the
        /// settings items passed in and returns a filter built with All(), so every TreatmentType
        /// is offered.
        /// </summary>
        private class TreatmentTypeLookup : LookupDefinitionGenerator<TreatmentType, LogikalSettings>
        {
            public override Filter<TreatmentType> DefineFilter(LogikalSettings[] items)
            {
                return new Filter<TreatmentType>().All();
            }
        }

        /// <summary>
        /// Backing field for ImportProjects; like every other backing field here, it is only read
        /// and written through GetValue/SetValue under the property's nameof name.
        /// </summary>
        private LogikalProjectType fImportProjects;

        /// <summary>
        /// Chooses which kind of Logikal project is imported, picked from the LogikalProjectType
        /// enum in an enum lookup editor placed first in the main group.
        /// </summary>
        [EnumLookupEditor(typeof(LogikalProjectType))]
        [EditorSequence(1)]
        [Caption("Import Projects")]
        public LogikalProjectType ImportProjects
        {
            get => GetValue<LogikalProjectType>(typeof(LogikalProjectType), ref fImportProjects, nameof(ImportProjects));
            set => SetValue<LogikalProjectType>(typeof(LogikalProjectType), ref fImportProjects, nameof(ImportProjects), value);
        }

        /// <summary>
        /// Switches how CanImport matches a job: when true it compares the job number with
        /// ProjectPrefix, and when false it checks the job's SourceRef instead.
        /// </summary>
        private bool fUseLogikalProjectNumber;
        
        [CheckBoxEditor]
        [EditorSequence(2)]
        public bool UseLogikalProjectNumber
        {
            get => GetValue(typeof(bool), ref fUseLogikalProjectNumber, nameof(UseLogikalProjectNumber));
            set => SetValue(typeof(bool), ref fUseLogikalProjectNumber, nameof(UseLogikalProjectNumber), value);
        }
        
        /// <summary>
        /// Prefix that job numbers must start with when UseLogikalProjectNumber is on. The editor
        /// is not editable, and a blank or whitespace value lets every job number pass in
        /// CanImport.
        /// </summary>
        private string fProjectPrefix;
        
        [CodeEditor(Editable=Editable.No)]
        [EditorSequence(3)]
        [Caption("Job Prefix")]
        public string ProjectPrefix
        {
            get => GetValue(typeof(string), ref fProjectPrefix, nameof(ProjectPrefix));
            set => SetValue(typeof(string), ref fProjectPrefix, nameof(ProjectPrefix), value);
        }
        
        /// <summary>
        /// Flag shown as a check box captioned "Import BOMs", fourth in the main group.
        /// </summary>
        private bool fImportBoms;
        
        [CheckBoxEditor]
        [EditorSequence(4)]
        [Caption("Import BOMs")]
        public bool ImportBoms
        {
            get => GetValue(typeof(bool), ref fImportBoms, nameof(ImportBoms));
            set => SetValue(typeof(bool), ref fImportBoms, nameof(ImportBoms), value);
        }
        
        /// <summary>
        /// Flag shown as a check box captioned "Import Requis", fifth in the main group.
        /// </summary>
        private bool fImportRequis;
        
        [CheckBoxEditor]
        [EditorSequence(5)]
        [Caption("Import Requis")]
        public bool ImportRequis
        {
            get => GetValue(typeof(bool), ref fImportRequis, nameof(ImportRequis));
            set => SetValue(typeof(bool), ref fImportRequis, nameof(ImportRequis), value);
        }
        
        /// <summary>
        /// Chooses which designs are imported, picked from the LogikalDesignType enum.
        /// </summary>
        private LogikalDesignType fImportDesigns;
        
        [EnumLookupEditor(typeof(LogikalDesignType))]
        [EditorSequence(6)]
        [Caption("Import Designs")]
        public LogikalDesignType ImportDesigns
        {
            get => GetValue(typeof(LogikalDesignType), ref fImportDesigns, nameof(ImportDesigns));
            set => SetValue(typeof(LogikalDesignType), ref fImportDesigns, nameof(ImportDesigns), value);
        }

        /// <summary>
        /// Free-text design report value, edited in a plain text box as the seventh main item.
        /// </summary>
        private string fDesignReport;

        [TextBoxEditor]
        [EditorSequence(7)]
        [Caption("Design Report")]
        public string DesignReport
        {
            get => GetValue(typeof(string), ref fDesignReport, nameof(DesignReport));
            set => SetValue(typeof(string), ref fDesignReport, nameof(DesignReport), value);
        }

        /// <summary>
        /// Starting expression for the profile, gasket and glass Scale properties; the constructor
        /// assigns it to all three backing fields.
        /// </summary>
        public const string DefaultMeasurement = "[Value]";

        /// <summary>
        /// Expression evaluated against LogikalCodeModel, edited in an expression editor; the
        /// constructor starts it as an empty string rather than null.
        /// </summary>
        private string fImageUrl;
        [ExpressionEditor(typeof(LogikalCodeModel), null)]
        [EditorSequence(10)]
        [Caption("Image URL")]
        public string ImageUrl
        {
            get => GetValue(typeof(string), ref fImageUrl, nameof(ImageUrl));
            set => SetValue(typeof(string), ref fImageUrl, nameof(ImageUrl), value);
        }

        /// <summary>
        /// Check-box flag in the main group, placed after Image URL at sequence 11.
        /// </summary>
        private bool fSaveFiles;
        [CheckBoxEditor]
        [EditorSequence(11)]
        public bool SaveFiles
        {
            get => GetValue(typeof(bool), ref fSaveFiles, nameof(SaveFiles));
            set => SetValue(typeof(bool), ref fSaveFiles, nameof(SaveFiles), value);
        }
        
        #region Sections
        
        /// <summary>
        /// Update mode for finishes. This and the eight following update-type properties share one
        /// pattern: gated by ViewLogikalSQL, picked from LogikalUpdateType, ordered 1 to 9 in the
        /// Sections group, and initialised to NewOnly in the constructor.
        /// </summary>
        private LogikalUpdateType fUpdateStyles;
        
        [Security(typeof(ViewLogikalSQL))]
        [EnumLookupEditor(typeof(LogikalUpdateType))]
        [EditorSequence("Sections", 1)]
        [Caption("Finishes")]
        public LogikalUpdateType UpdateStyles
        {
            get => GetValue(typeof(LogikalUpdateType), ref fUpdateStyles, nameof(UpdateStyles));
            set => SetValue(typeof(LogikalUpdateType), ref fUpdateStyles, nameof(UpdateStyles), value);
        }
        
        /// <summary>
        /// Update mode for groups, second in the Sections group.
        /// </summary>
        private LogikalUpdateType fUpdateGroups;
        
        [Security(typeof(ViewLogikalSQL))]
        [EnumLookupEditor(typeof(LogikalUpdateType))]
        [EditorSequence("Sections", 2)]
        [Caption("Groups")]
        public LogikalUpdateType UpdateGroups
        {
            get => GetValue(typeof(LogikalUpdateType), ref fUpdateGroups, nameof(UpdateGroups));
            set => SetValue(typeof(LogikalUpdateType), ref fUpdateGroups, nameof(UpdateGroups), value);
        }
        
        /// <summary>
        /// Update mode for suppliers, third in the Sections group.
        /// </summary>
        private LogikalUpdateType fUpdateSuppliers;
        
        [Security(typeof(ViewLogikalSQL))]
        [EnumLookupEditor(typeof(LogikalUpdateType))]
        [EditorSequence("Sections", 3)]
        [Caption("Suppliers")]
        public LogikalUpdateType UpdateSuppliers
        {
            get => GetValue(typeof(LogikalUpdateType), ref fUpdateSuppliers, nameof(UpdateSuppliers));
            set => SetValue(typeof(LogikalUpdateType), ref fUpdateSuppliers, nameof(UpdateSuppliers), value);
        }
        
        /// <summary>
        /// Update mode for discounts, fourth in the Sections group.
        /// </summary>
        private LogikalUpdateType fUpdateDiscounts;
        
        [Security(typeof(ViewLogikalSQL))]
        [EnumLookupEditor(typeof(LogikalUpdateType))]
        [EditorSequence("Sections", 4)]
        [Caption("Discounts")]
        public LogikalUpdateType UpdateDiscounts
        {
            get => GetValue(typeof(LogikalUpdateType), ref fUpdateDiscounts, nameof(UpdateDiscounts));
            set => SetValue(typeof(LogikalUpdateType), ref fUpdateDiscounts, nameof(UpdateDiscounts), value);
        }
        
        /// <summary>
        /// Update mode for profiles, fifth in the Sections group.
        /// </summary>
        private LogikalUpdateType fUpdateProfiles;
        
        [Security(typeof(ViewLogikalSQL))]
        [EnumLookupEditor(typeof(LogikalUpdateType))]
        [EditorSequence("Sections", 5)]
        [Caption("Profiles")]
        public LogikalUpdateType UpdateProfiles
        {
            get => GetValue(typeof(LogikalUpdateType), ref fUpdateProfiles, nameof(UpdateProfiles));
            set => SetValue(typeof(LogikalUpdateType), ref fUpdateProfiles, nameof(UpdateProfiles), value);
        }
        
        /// <summary>
        /// Update mode for gaskets, sixth in the Sections group.
        /// </summary>
        private LogikalUpdateType fUpdateGaskets;
        
        [Security(typeof(ViewLogikalSQL))]
        [EnumLookupEditor(typeof(LogikalUpdateType))]
        [EditorSequence("Sections", 6)]
        [Caption("Gaskets")]
        public LogikalUpdateType UpdateGaskets
        {
            get => GetValue(typeof(LogikalUpdateType), ref fUpdateGaskets, nameof(UpdateGaskets));
            set => SetValue(typeof(LogikalUpdateType), ref fUpdateGaskets, nameof(UpdateGaskets), value);
        }

        /// <summary>
        /// Update mode for components, seventh in the Sections group.
        /// </summary>
        private LogikalUpdateType fUpdateComponents;
        
        [Security(typeof(ViewLogikalSQL))]
        [EnumLookupEditor(typeof(LogikalUpdateType))]
        [EditorSequence("Sections", 7)]
        [Caption("Components")]
        public LogikalUpdateType UpdateComponents
        {
            get => GetValue(typeof(LogikalUpdateType), ref fUpdateComponents, nameof(UpdateComponents));
            set => SetValue(typeof(LogikalUpdateType), ref fUpdateComponents, nameof(UpdateComponents), value);
        }

        /// <summary>
        /// Update mode for glass, eighth in the Sections group.
        /// </summary>
        private LogikalUpdateType fUpdateGlass;
        
        [Security(typeof(ViewLogikalSQL))]
        [EnumLookupEditor(typeof(LogikalUpdateType))]
        [EditorSequence("Sections", 8)]
        [Caption("Glass")]
        public LogikalUpdateType UpdateGlass
        {
            get => GetValue(typeof(LogikalUpdateType), ref fUpdateGlass, nameof(UpdateGlass));
            set => SetValue(typeof(LogikalUpdateType), ref fUpdateGlass, nameof(UpdateGlass), value);
        }
        
        /// <summary>
        /// Update mode for labour, last in the Sections group.
        /// </summary>
        private LogikalUpdateType fUpdateLabour;
        
        [Security(typeof(ViewLogikalSQL))]
        [EnumLookupEditor(typeof(LogikalUpdateType))]
        [EditorSequence("Sections", 9)]
        [Caption("Labour")]
        public LogikalUpdateType UpdateLabour 
        { 
            get => GetValue(typeof(LogikalUpdateType), ref fUpdateLabour, nameof(UpdateLabour));
            set => SetValue(typeof(LogikalUpdateType), ref fUpdateLabour, nameof(UpdateLabour), value);
        }
        
        #endregion
        
        #region Groups

        /// <summary>
        /// Query text for groups, edited in a memo editor and visible only to users allowed
        /// ViewLogikalSQL.
        /// </summary>
        private string fGroupSQL;
        
        [Security(typeof(ViewLogikalSQL))]
        [MemoEditor()]
        [EditorSequence("Groups", 1)]
        [Caption("Query")]
        public string GroupSQL
        {
            get => GetValue(typeof(string), ref fGroupSQL, nameof(GroupSQL));
            set => SetValue(typeof(string), ref fGroupSQL, nameof(GroupSQL), value);
        }
        
        #endregion

        #region Finishes

        /// <summary>
        /// Query text for finishes, given a taller 400-unit memo editor than the other queries.
        /// </summary>
        private string fFinishSQL;
        
        [Security(typeof(ViewLogikalSQL))]
        [MemoEditor(Height=400)]
        [EditorSequence("Finishes", 1)]
        [Caption("Query")]
        public string FinishSQL
        {
            get => GetValue(typeof(string), ref fFinishSQL, nameof(FinishSQL));
            set => SetValue(typeof(string), ref fFinishSQL, nameof(FinishSQL), value);
        }

        /// <summary>
        /// Delimited list of style codes that IgnoreStyles blanks out. It starts as an empty string
        /// here and again in the constructor, so IgnoreStyles sees an empty list rather than null
        /// by default.
        /// </summary>
        private string fIgnoredStyles = "";
        
        [Security(typeof(ViewLogikalSQL))]
        [TextBoxEditor]
        [EditorSequence("Finishes", 2)]
        [Caption("Ignore Styles")]
        public string IgnoredStyles
        {
            get => GetValue(typeof(string), ref fIgnoredStyles, nameof(IgnoredStyles));
            set => SetValue(typeof(string), ref fIgnoredStyles, nameof(IgnoredStyles), value);
        }

        /// <summary>
        /// Second delimited style list in the Finishes group, also initialised to an empty string
        /// here and in the constructor.
        /// </summary>
        private string fIntrinsicStyles = "";
        
        [Security(typeof(ViewLogikalSQL))]
        [TextBoxEditor]
        [EditorSequence("Finishes", 3)]
        [Caption("Intrinsic Styles")]
        public string IntrinsicStyles
        {
            get => GetValue(typeof(string), ref fIntrinsicStyles, nameof(IntrinsicStyles));
            set => SetValue(typeof(string), ref fIntrinsicStyles, nameof(IntrinsicStyles), value);
        }

        /// <summary>
        /// Returns the style code unchanged unless it appears in IgnoredStyles, in which case it
        /// returns an empty string. For example, with IgnoredStyles "ral9010; Mill |", the tokens
        /// become RAL9010 and MILL, so " mill " returns "" while "RAL7016" comes back as given. The
        /// result is never null for null input.
        /// </summary>
        public string IgnoreStyles(string value)
        {
            // A null, empty or whitespace code is normalised to an empty string before the list is
            // consulted.
            if (string.IsNullOrWhiteSpace(value))
                return "";
            // With no ignore list configured, every non-blank code passes through as given,
            // including any surrounding spaces.
            if (string.IsNullOrWhiteSpace(IgnoredStyles))
                return value;
            // Splits on semicolon, comma or pipe, then trims and upper-cases each token and drops
            // blank ones. Trailing or doubled separators therefore add nothing. The code is
            // trimmed and upper-cased the same way, so the match ignores case and padding but
            // still needs the whole token.
            if(IgnoredStyles.Split(';', ',', '|').Select(x => x.Trim().ToUpper()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList().Contains(value.Trim().ToUpper()))
                return "";
            return value;
        }
        
        /// <summary>
        /// Treatment type used for powdercoated finishes, chosen from every TreatmentType via
        /// TreatmentTypeLookup.
        /// </summary>
        private TreatmentTypeLink fPowdercoatedType;
        
        [Security(typeof(ViewLogikalSQL))]
        [LookupDefinition(typeof(TreatmentTypeLookup))]
        [EditorSequence("Finishes", 3)]
        [Caption("Powdercoated")]
        public TreatmentTypeLink PowdercoatedType
        {
            get => GetValue(typeof(TreatmentTypeLink), ref fPowdercoatedType, nameof(PowdercoatedType));
            set => SetValue(typeof(TreatmentTypeLink), ref fPowdercoatedType, nameof(PowdercoatedType), value);
        }

        /// <summary>
        /// Treatment type used for anodised finishes, from the same unfiltered lookup.
        /// </summary>
        private TreatmentTypeLink fAnodisedType;
        
        [Security(typeof(ViewLogikalSQL))]
        [LookupDefinition(typeof(TreatmentTypeLookup))]
        [EditorSequence("Finishes", 4)]
        [Caption("Anodised")]
        public TreatmentTypeLink AnodisedType
        {
            get => GetValue(typeof(TreatmentTypeLink), ref fAnodisedType, nameof(AnodisedType));
            set => SetValue(typeof(TreatmentTypeLink), ref fAnodisedType, nameof(AnodisedType), value);
        }

        /// <summary>
        /// Treatment type used for varnished finishes, from the same unfiltered lookup.
        /// </summary>
        private TreatmentTypeLink fVarnishedType;
        
        [Security(typeof(ViewLogikalSQL))]
        [LookupDefinition(typeof(TreatmentTypeLookup))]
        [EditorSequence("Finishes", 5)]
        [Caption("Varnished")]
        public TreatmentTypeLink VarnishedType
        {
            get => GetValue(typeof(TreatmentTypeLink), ref fVarnishedType, nameof(VarnishedType));
            set => SetValue(typeof(TreatmentTypeLink), ref fVarnishedType, nameof(VarnishedType), value);
        }

        /// <summary>
        /// Treatment type used for taped finishes, from the same unfiltered lookup.
        /// </summary>
        private TreatmentTypeLink fTapedType;
        
        [Security(typeof(ViewLogikalSQL))]
        [LookupDefinition(typeof(TreatmentTypeLookup))]
        [EditorSequence("Finishes", 6)]
        [Caption("Taped")]
        public TreatmentTypeLink TapedType
        {
            get => GetValue(typeof(TreatmentTypeLink), ref fTapedType, nameof(TapedType));
            set => SetValue(typeof(TreatmentTypeLink), ref fTapedType, nameof(TapedType), value);
        }

        #endregion

        #region Profiles

        /// <summary>
        /// Limits the profile unit lookup to units that have a length and no width, height or
        /// quantity, so only linear units can be chosen.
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
        /// Unit for imported profiles, restricted by ProfileUomLookup to length-only units.
        /// </summary>
        private ProductDimensionUnitLink fProfileUom;
        
        [EditorSequence("Profiles", 1)]
        [Caption("Unit")]
        [LookupDefinition(typeof(ProfileUomLookup))]
        public ProductDimensionUnitLink ProfileUom
        {
            get => GetValue(typeof(ProductDimensionUnitLink), ref fProfileUom, nameof(ProfileUom));
            set => SetValue(typeof(ProductDimensionUnitLink), ref fProfileUom, nameof(ProfileUom), value);
        }
        
        /// <summary>
        /// Scale expression for profiles, edited against LogikalMeasurementModel; it starts as
        /// DefaultMeasurement.
        /// </summary>
        private string fProfileMeasurement;
        
        [EditorSequence("Profiles", 2)]
        [ExpressionEditor(typeof(LogikalMeasurementModel), null)]
        [Caption("Scale")]
        public string ProfileMeasurement
        {
            get => GetValue(typeof(string), ref fProfileMeasurement, nameof(ProfileMeasurement));
            set => SetValue(typeof(string), ref fProfileMeasurement, nameof(ProfileMeasurement), value);
        }
        
        /// <summary>
        /// Query text for profiles on the bill of materials, edited in a 200-unit memo editor.
        /// </summary>
        private string fBillOfMaterialsProfileSQL;
        
        [Security(typeof(ViewLogikalSQL))]
        [MemoEditor(Height=200)]
        [EditorSequence("Profiles", 3)]
        [Caption("BOM")]
        public string BillOfMaterialsProfileSQL
        {
            get => GetValue(typeof(string), ref fBillOfMaterialsProfileSQL, nameof(BillOfMaterialsProfileSQL));
            set => SetValue(typeof(string), ref fBillOfMaterialsProfileSQL, nameof(BillOfMaterialsProfileSQL), value);
        }
        
        /// <summary>
        /// Query text for profiles in designs, placed beside the BOM query in the Profiles group.
        /// </summary>
        private string fDesignProfileSQL;
        
        [Security(typeof(ViewLogikalSQL))]
        [MemoEditor(Height=200)]
        [EditorSequence("Profiles", 4)]
        [Caption("Design")]
        public string DesignProfileSQL
        {
            get => GetValue(typeof(string), ref fDesignProfileSQL, nameof(DesignProfileSQL));
            set => SetValue(typeof(string), ref fDesignProfileSQL, nameof(DesignProfileSQL), value);
        }
        
        #endregion

        #region Gaskets
        
        /// <summary>
        /// Applies the same length-only filter as ProfileUomLookup, but to the gasket unit.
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
        /// Unit for imported gaskets, restricted by GasketUomLookup to length-only units.
        /// </summary>
        private ProductDimensionUnitLink fGasketUom;
        
        [EditorSequence("Gaskets", 1)]
        [LookupDefinition(typeof(GasketUomLookup))]
        [Caption("Unit")]
        public ProductDimensionUnitLink GasketUom
        {
            get => GetValue(typeof(ProductDimensionUnitLink), ref fGasketUom, nameof(GasketUom));
            set => SetValue(typeof(ProductDimensionUnitLink), ref fGasketUom, nameof(GasketUom), value);
        }
        
        /// <summary>
        /// Scale expression for gaskets, starting as DefaultMeasurement.
        /// </summary>
        private string fGasketMeasurement;
        
        [EditorSequence("Gaskets", 2)]
        [ExpressionEditor(typeof(LogikalMeasurementModel), null)]
        [Caption("Scale")]
        public string GasketMeasurement
        {
            get => GetValue(typeof(string), ref fGasketMeasurement, nameof(GasketMeasurement));
            set => SetValue(typeof(string), ref fGasketMeasurement, nameof(GasketMeasurement), value);
        }
        
        /// <summary>
        /// Query text for gaskets, gated by ViewLogikalSQL.
        /// </summary>
        private string fGasketSQL;
        
        [Security(typeof(ViewLogikalSQL))]
        [MemoEditor()]
        [EditorSequence("Gaskets", 3)]
        [Caption("Query")]
        public string GasketSQL
        {
            get => GetValue(typeof(string), ref fGasketSQL, nameof(GasketSQL));
            set => SetValue(typeof(string), ref fGasketSQL, nameof(GasketSQL), value);
        }
        #endregion

        #region Components
        
        /// <summary>
        /// Limits the component unit lookup to counted units: units with a quantity and no length,
        /// width or height.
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
        /// Unit for imported components, restricted by ComponentUomLookup to quantity-only units.
        /// </summary>
        private ProductDimensionUnitLink fComponentUom;
        
        [EditorSequence("Components", 1)]
        [LookupDefinition(typeof(ComponentUomLookup))]
        [Caption("Unit")]
        public ProductDimensionUnitLink ComponentUom
        {
            get => GetValue(typeof(ProductDimensionUnitLink), ref fComponentUom, nameof(ComponentUom));
            set => SetValue(typeof(ProductDimensionUnitLink), ref fComponentUom, nameof(ComponentUom), value);
        }
        
        /// <summary>
        /// Query text for components; unlike profiles, gaskets and glass, components have no scale
        /// expression.
        /// </summary>
        private string fComponentSQL;
        
        [Security(typeof(ViewLogikalSQL))]
        [MemoEditor()]
        [EditorSequence("Components", 2)]
        [Caption("Query")]
        public string ComponentSQL
        {
            get => GetValue(typeof(string), ref fComponentSQL, nameof(ComponentSQL));
            set => SetValue(typeof(string), ref fComponentSQL, nameof(ComponentSQL), value);
        }
        #endregion

        #region Glass
        
        /// <summary>
        /// Limits the glass unit lookup to area-style units that have both width and height but no
        /// length or quantity.
        /// </summary>
        private class GlassUomLookup : LookupDefinitionGenerator<ProductDimensionUnit, LogikalSettings>
        {
            public override Filter<ProductDimensionUnit> DefineFilter(LogikalSettings[] items)
            {
                return Filter<ProductDimensionUnit>.Where(x => x.HasWidth).IsEqualTo(true)
                    .And(x => x.HasHeight).IsEqualTo(true)
                    .And(x => x.HasLength).IsEqualTo(false)
                    .And(x => x.HasQuantity).IsEqualTo(false);
            }
        }

        /// <summary>
        /// Unit for imported glass, restricted by GlassUomLookup to width-and-height units.
        /// </summary>
        private ProductDimensionUnitLink fGlassUom;

        [EditorSequence("Glass", 1)]
        [LookupDefinition(typeof(GlassUomLookup))]
        [Caption("Unit")]
        public ProductDimensionUnitLink GlassUom
        {
            get => GetValue(typeof(ProductDimensionUnitLink), ref fGlassUom, nameof(GlassUom));
            set => SetValue(typeof(ProductDimensionUnitLink), ref fGlassUom, nameof(GlassUom), value);
        }
        
        /// <summary>
        /// Scale expression for glass, starting as DefaultMeasurement.
        /// </summary>
        private string fGlassMeasurement;
        
        [EditorSequence("Glass", 2)]
        [ExpressionEditor(typeof(LogikalMeasurementModel), null)]
        [Caption("Scale")]
        public string GlassMeasurement
        {
            get => GetValue(typeof(string), ref fGlassMeasurement, nameof(GlassMeasurement));
            set => SetValue(typeof(string), ref fGlassMeasurement, nameof(GlassMeasurement), value);
        }

        /// <summary>
        /// Query text for glass, gated by ViewLogikalSQL and shown in the Glass group.
        /// </summary>
        private string fGlassSQL;
        
        [Security(typeof(ViewLogikalSQL))]
        [MemoEditor()]
        [EditorSequence("Glass", 2)]
        [Caption("Query")]

        public string GlassSQL
        {
            get => GetValue(typeof(string), ref fGlassSQL, nameof(GlassSQL));
            set => SetValue(typeof(string), ref fGlassSQL, nameof(GlassSQL), value);
        }
        

        #endregion

        #region Labour

        /// <summary>
        /// Query text for labour; labour has no unit or scale setting among these properties.
        /// </summary>
        private string fLabourSQL;

        [Security(typeof(ViewLogikalSQL))]
        [MemoEditor()]
        [EditorSequence("Labour", 1)]
        [Caption("Query")]
        
        public string LabourSQL
        {
            get => GetValue(typeof(string), ref fLabourSQL, nameof(LabourSQL));
            set => SetValue(typeof(string), ref fLabourSQL, nameof(LabourSQL), value);
        }
        #endregion

        /// <summary>
        /// Decides whether an import may run, checking the caller's enabled flag first, then the
        /// security descriptor, then the job. With UseLogikalProjectNumber on and ProjectPrefix
        /// "LG", job "LG1042" passes and "AB100" fails. With it off, a SourceRef of "Logikal:88" or
        /// an empty SourceRef passes, while "Other:5" fails. A null job passes once the first two
        /// checks succeed.
        /// </summary>
        public bool CanImport<TSecurity>(bool enabled, Job job) 
            where TSecurity : ISecurityDescriptor, new()
        {
            // The caller's own switch, such as an import flag, short-circuits everything else.
            if (!enabled)
                return false;
            // The current user must be allowed the TSecurity descriptor; the new() constraint lets
            // Security.IsAllowed work from the type alone.
            if(!Security.IsAllowed<TSecurity>())
                return false;
            // Job-specific matching only applies when a job is given.
            if (job != null)
            {
                // A blank prefix accepts any job number; otherwise the number must begin with the
                // prefix.
                if (UseLogikalProjectNumber)
                    return string.IsNullOrWhiteSpace(ProjectPrefix) || job.JobNumber.StartsWith(ProjectPrefix);
                // Jobs with no source reference are accepted, as are jobs whose reference begins
                // with "Logikal:"; a job with a different reference is refused.
                return string.IsNullOrWhiteSpace(job?.SourceRef) || job.SourceRef.StartsWith("Logikal:");
            }
            // Without a job there is nothing to match, so the enabled and security checks alone
            // decide.
            return true;
        }
        
        /// <summary>
        /// Assigns defaults straight to the backing fields rather than through the property
        /// setters, so SetValue is not called during construction.
        /// </summary>
        public LogikalSettings()
        {
            // All three scale expressions begin as the same DefaultMeasurement expression.
            fGlassMeasurement = fGasketMeasurement = fProfileMeasurement = DefaultMeasurement;
            fIntrinsicStyles = fIgnoredStyles = "";
            // Every section update mode, from labour through finishes, begins as NewOnly.
            fUpdateLabour = fUpdateGlass = fUpdateComponents = fUpdateGaskets = fUpdateProfiles = fUpdateDiscounts = fUpdateSuppliers = fUpdateGroups = fUpdateStyles = LogikalUpdateType.NewOnly;
            // Starts the image URL expression as an empty string rather than null.
            fImageUrl = "";
        }
    }
}
