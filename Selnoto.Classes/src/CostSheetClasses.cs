/*
 * Defines the quote cost sheet model: cost sheets, their brands, sections and kits, document
 * attachments, link classes that hold a referenced record's ID, code and description, and lookup
 * definitions that set the columns, filter and sort order a picker uses. Every property reads
 * through GetValue, and its setter compares the new value with the current field (ordinal
 * comparison for strings, Equals for links and objects, != for numbers) and calls SetValue only
 * when they differ. CostSheetKit joins a cost sheet, a section and a kit, and its private
 * KitLookup narrows kit choices to the section of the first row being edited.
 */
using System;
using System.Linq;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Quote))]
    public class CostSheet : Entity, IRemotable, IPersistent, ICostSheet, IIssues, ILicense<QuotesManagementLicense>, IProblems<ManagedProblem>
    {
        private string _code;
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        [EditorSequence(1)]
        public string Code
        {
            // Because the comparison is ordinal, changing "cs01" to "CS01" counts as a change and
            // goes through SetValue.
            get { return GetValue(ref _code, nameof(Code)); }
            set { if (!String.Equals(_code, value, StringComparison.Ordinal)) SetValue(ref _code, nameof(Code), value); }
        }
        
        private string _description;
        [TextBoxEditor]
        [EditorSequence(2)]
        public string Description
        {
            get { return GetValue(ref _description, nameof(Description)); }
            set { if (!String.Equals(_description, value, StringComparison.Ordinal)) SetValue(ref _description, nameof(Description), value); }
        }

        private CostSheetTypeLink _type;
        /// <summary>
        /// Type and Brand use DeleteAction.Cascade, unlike the SetNull that CostSheetKit uses for
        /// its cost sheet link.
        /// </summary>
        [EntityRelationship(DeleteAction.Cascade)]
        [EditorSequence(3)]
        public CostSheetTypeLink Type
        {
            get { return GetValue(ref _type, nameof(Type)); }
            set { if (!Equals(_type, value)) SetValue(ref _type, nameof(Type), value); }
        }

        private CostSheetBrandLink _brand;
        [EntityRelationship(DeleteAction.Cascade)]
        [EditorSequence(4)]
        public CostSheetBrandLink Brand
        {
            get { return GetValue(ref _brand, nameof(Brand)); }
            set { if (!Equals(_brand, value)) SetValue(ref _brand, nameof(Brand), value); }
        }
        
        /// <summary>
        /// Starts true, so a new cost sheet passes the Active filter in CostSheetLookups without
        /// any further step.
        /// </summary>
        private bool _active = true;
        [CheckBoxEditor]
        [EditorSequence(5)]
        public bool Active
        {
            get { return GetValue(ref _active, nameof(Active)); }
            set { if (_active != value) SetValue(ref _active, nameof(Active), value); }
        }

        private TaxCodeLink _taxCode;
        [EditorSequence(6)]
        public TaxCodeLink TaxCode
        {
            get { return GetValue(ref _taxCode, nameof(TaxCode)); }
            set { if (!Equals(_taxCode, value)) SetValue(ref _taxCode, nameof(TaxCode), value); }
        }

        private double _price = 0.0;
        [EditorSequence(7)]
        [CurrencyEditor]
        public double Price
        {
            get { return GetValue(ref _price, nameof(Price)); }
            // Compared with exact != on a double, so any difference in value, however small, is
            // stored as a change.
            set { if (_price != value) SetValue(ref _price, nameof(Price), value); }
        }
        
        private int _documents;
        /// <summary>
        /// Filled by the CostSheetDocumentCount aggregate and hidden from editing, so it is read
        /// here rather than set by users.
        /// </summary>
        [Aggregate(typeof(CostSheetDocumentCount))]
        [IntegerEditor(Editable = Editable.Hidden)]
        [EditorSequence(6)]
        public int Documents
        {
            get { return GetValue(ref _documents, nameof(Documents)); }
            set { if (_documents != value) SetValue(ref _documents, nameof(Documents), value); }        
        }
        
        private string _issues;
        /// <summary>
        /// Obsolete with the error flag set, so any code that names Issues fails to compile;
        /// Problem takes over its role.
        /// </summary>
        [Obsolete("Replaced with Problem", true)]
        [NullEditor]
        public string Issues
        {
            get => GetValue(ref _issues, nameof(Issues));
            set { if (!string.Equals(_issues, value, StringComparison.Ordinal)) SetValue(ref _issues, nameof(Issues), value); }
        }
        
        private ManagedProblem _problem;
        /// <summary>
        /// The string overload places Problem first in an "Issues" editor group rather than in the
        /// numbered main sequence.
        /// </summary>
        [EditorSequence("Issues", 1)]
        public ManagedProblem Problem
        {
            get => GetValue(ref _problem, nameof(Problem));
            set { if (!Equals(_problem, value)) SetValue(ref _problem, nameof(Problem), value); }
        }
        
        private DigitalFormLink _form;
        [EditorSequence(6)]
        public DigitalFormLink Form
        {
            get { return GetValue(ref _form, nameof(Form)); }
            set { if (!Equals(_form, value)) SetValue(ref _form, nameof(Form), value); }
        }
        
        /// <summary>
        /// Gives "Code: Description"; Code "CS01" with Description "Bathroom" yields "CS01:
        /// Bathroom", and a null Description yields "CS01: ".
        /// </summary>
        public override string ToString() => $"{Code}: {Description}";
    }
    
    /// <summary>
    /// Supplies the lookup for picking the digital form on a cost sheet.
    /// </summary>
    public class DigitalFormCostSheetLookup : LookupDefinitionGenerator<DigitalForm, CostSheet>
    {
        /// <summary>
        /// Applies default filter to Form Lookup : active forms that apply to "Quote"
        /// </summary>
        public override Filter<DigitalForm> DefineFilter(CostSheet[] items)
        {
            // The items array is never read, so every cost sheet sees the same choices: forms that
            // are Active and whose AppliesTo equals "Quote" exactly.
            Filter<DigitalForm> filter = Filter<DigitalForm>.Where(x => x.Active).IsEqualTo(true);
            filter = filter.And(x => x.AppliesTo).IsEqualTo("Quote");

            return filter;
        }

        public override Columns<CostSheet> DefineFilterColumns()
        {
            // Only the ID is requested because the filter above does not depend on any cost sheet
            // value.
            return new Columns<CostSheet>(ColumnTypeFlags.IncludeID);
        }
    }

    /// <summary>
    /// Brand master record; unlike CostSheet it has no Active flag, so its lookup below cannot
    /// filter on one.
    /// </summary>
    public class CostSheetBrand : Entity, IRemotable, IPersistent, ICostSheetBrand, ILicense<QuotesManagementLicense>
    {
        private string _code;
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        [EditorSequence(1)]
        public string Code
        {
            get { return GetValue(ref _code, nameof(Code)); }
            set { if (!String.Equals(_code, value, StringComparison.Ordinal)) SetValue(ref _code, nameof(Code), value); }
        }

        private string _description;
        [TextBoxEditor]
        public string Description
        {
            get { return GetValue(ref _description, nameof(Description)); }
            set { if (!String.Equals(_description, value, StringComparison.Ordinal)) SetValue(ref _description, nameof(Description), value); }
        }
    }

    public class CostSheetBrandLink : EntityLink<CostSheetBrand>, ICostSheetBrand
    {
        private Guid _id;
        [LookupEditor(typeof(CostSheetBrand))]
        public override Guid ID
        {
            get { return GetValue(ref _id, nameof(ID)); }
            set { if (_id != value) SetValue(ref _id, nameof(ID), value); }
        }

        private string _code;
        [CodeEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
        public string Code
        {
            get { return GetValue(ref _code, nameof(Code)); }
            set { if (!String.Equals(_code, value, StringComparison.Ordinal)) SetValue(ref _code, nameof(Code), value); }
        }

        private string _description;
        [TextBoxEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        public string Description
        {
            get { return GetValue(ref _description, nameof(Description)); }
            set { if (!String.Equals(_description, value, StringComparison.Ordinal)) SetValue(ref _description, nameof(Description), value); }
        }
    }

    public class CostSheetBrandLookups : EntityLookup<CostSheetBrand>
    {
        public override Columns<CostSheetBrand> DefineColumns()
        {
            return Columns.None<CostSheetBrand>().Add
            (x => x.ID,
             x => x.Code,
             x => x.Description);
        }

        /// <summary>
        /// Returns null, so brands get no Active-style filter, which matches CostSheetBrand having
        /// no such field.
        /// </summary>
        public override Filter<CostSheetBrand> DefineFilter() => null;
        
        public override SortOrder<CostSheetBrand> DefineSortOrder() => new SortOrder<CostSheetBrand>(x => x.Code, SortDirection.Ascending);

    }
    
    [UserTracking(typeof(Quote))]
    [EntitySecurity(CanView = typeof(CanView<CostSheet>), CanEdit = typeof(CanEdit<CostSheet>), CanDelete = typeof(CanEdit<CostSheet>))]
    public class CostSheetDocument : EntityDocument<CostSheetLink>, IManyToMany<CostSheet, Document>, ILicense<QuotesManagementLicense>
    {
    }
    
    [UserTracking(typeof(Quote))]
    [EntitySecurity(CanView = typeof(CanView<CostSheet>), CanEdit = typeof(CanEdit<CostSheet>), CanDelete = typeof(CanEdit<CostSheet>))]
    public class CostSheetKit : Entity, IPersistent, IRemotable, ISequenceable, IOneToMany<CostSheetSection>, IOneToMany<CostSheet>, ILicense<QuotesManagementLicense>
    {
        private CostSheetLink _costSheet;
        /// <summary>
        /// SetNull here against Cascade on Section and Kit means the three links are treated
        /// differently when their targets are deleted.
        /// </summary>
        [EntityRelationship(DeleteAction.SetNull)]
        public CostSheetLink CostSheet
        {
            get => GetValue(ref _costSheet, nameof(CostSheet));
            set { if (!Equals(_costSheet, value)) SetValue(ref _costSheet, nameof(CostSheet), value); }
        }

        private CostSheetSectionLink _section;
        [EntityRelationship(DeleteAction.Cascade)]
        public CostSheetSectionLink Section
        {
            get => GetValue(ref _section, nameof(Section));
            set { if (!Equals(_section, value)) SetValue(ref _section, nameof(Section), value); }
        }
        
        private KitLink _kit;
        [LookupDefinition(typeof(KitLookup))]
        [EntityRelationship(DeleteAction.Cascade)]
        public KitLink Kit
        {
            get => GetValue(ref _kit, nameof(Kit));
            set { if (!Equals(_kit, value)) SetValue(ref _kit, nameof(Kit), value); }
        }
        
        /// <summary>
        /// Starts at 0 and has a NullEditor, so users never edit it directly; CostSheetKitLookups
        /// sorts rows by it ascending.
        /// </summary>
        private long _sequence = 0L;
        [NullEditor]
        public long Sequence
        {
            get => GetValue(ref _sequence, nameof(Sequence));
            set { if (_sequence != value) SetValue(ref _sequence, nameof(Sequence), value); }
        }
        
        /// <summary>
        /// Nested and private, so only the Kit property's LookupDefinition attribute uses it.
        /// </summary>
        private class KitLookup : LookupDefinitionGenerator<Kit, CostSheetKit>
        {
            public override Filter<Kit> DefineFilter(CostSheetKit[] items)
            {
                Filter<Kit> filter = Filter<Kit>.Where(x => x.Active)
                    .IsEqualTo(true);
                
                // First() would throw on an empty array, so with no items only the Active filter
                // applies.
                if (items.Any())
                {
                    // Only the first item's section counts: editing two kits from sections A and B
                    // together offers only active kits from section A.
                    filter = filter.And(x => x.Section.ID)
                        .IsEqualTo(items.First().Section.ID);
                }

                return filter;
            }

            public override Columns<CostSheetKit> DefineFilterColumns()
            {
                // Requests Section.ID so the items handed to DefineFilter carry the value that the
                // section check reads.
                return Columns.None<CostSheetKit>().Add(x => x.Section.ID);
            }
        }
    }

    public class CostSheetKitLookups : EntityLookup<CostSheetKit>
    {
        public override Columns<CostSheetKit> DefineColumns()
        {
            // Rows are shown by section and kit code next to the ID, since CostSheetKit has no
            // code of its own.
            return Columns.None<CostSheetKit>().Add
            (x => x.ID,
             x => x.Section.Code,
             x => x.Kit.Code);
        }

        public override Filter<CostSheetKit> DefineFilter() => null;
        
        public override SortOrder<CostSheetKit> DefineSortOrder() => new SortOrder<CostSheetKit>(x => x.Sequence, SortDirection.Ascending);
    }

    public class CostSheetLink : EntityLink<CostSheet>, ICostSheet
    {
        private Guid _id;
        [LookupEditor(typeof(CostSheet))]
        public override Guid ID
        {
            get { return GetValue(ref _id, nameof(ID)); }
            set { if (_id != value) SetValue(ref _id, nameof(ID), value); }
        }

        private string _code;
        [CodeEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
        public string Code
        {
            get { return GetValue(ref _code, nameof(Code)); }
            set { if (!String.Equals(_code, value, StringComparison.Ordinal)) SetValue(ref _code, nameof(Code), value); }
        }

        private string _description;
        [TextBoxEditor(Editable = Editable.Hidden)]
        public string Description
        {
            get { return GetValue(ref _description, nameof(Description)); }
            set { if (!String.Equals(_description, value, StringComparison.Ordinal)) SetValue(ref _description, nameof(Description), value); }
        }

        /// <summary>
        /// Formats the same way as CostSheet.ToString, so a link and its target read alike.
        /// </summary>
        public override string ToString() => $"{Code}: {Description}";
    }

    public class CostSheetLookups : EntityLookup<CostSheet>
    {
        public override Columns<CostSheet> DefineColumns()
        {
            return Columns.None<CostSheet>()
                .Add(
                    x => x.ID,
                    x => x.Code,
                    x => x.Description);
        }

        public override Filter<CostSheet> DefineFilter()
        {
            // Only active cost sheets are offered, which is why Active starts true on new records.
            return Filter<CostSheet>.Where(x => x.Active).IsEqualTo(true);
        }

        public override SortOrder<CostSheet> DefineSortOrder()
        {
            // Sorted by Code with ordinal-distinct codes, so "CS01" and "cs01" appear as separate
            // entries.
            return new SortOrder<CostSheet>(x => x.Code, SortDirection.Ascending);
        }

    }
    
    [UserTracking(typeof(Quote))]
    public class CostSheetSection : Entity, IRemotable, IPersistent, ISequenceable, ILicense<QuotesManagementLicense>
    {
        private string _code;
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        public string Code
        {
            get => GetValue(ref _code, nameof(Code));
            set { if (!string.Equals(_code, value, StringComparison.Ordinal)) SetValue(ref _code, nameof(Code), value); }
        }
        
        private string _description;
        [TextBoxEditor]
        public string Description
        {
            get => GetValue(ref _description, nameof(Description));
            set { if (!string.Equals(_description, value, StringComparison.Ordinal)) SetValue(ref _description, nameof(Description), value); }
        }
        
        /// <summary>
        /// Starts at 1 rather than 0, so a new section counts once until someone changes it.
        /// </summary>
        private int _quantity = 1;
        [IntegerEditor]
        public int Quantity
        {
            get => GetValue(ref _quantity, nameof(Quantity));
            set { if (_quantity != value) SetValue(ref _quantity, nameof(Quantity), value); }
        }
        
        /// <summary>
        /// Same Sequence pattern as CostSheetKit: starts at 0 and is hidden from the editor through
        /// NullEditor.
        /// </summary>
        private long _sequence = 0L;
        [NullEditor]
        public long Sequence
        {
            get => GetValue(ref _sequence, nameof(Sequence));
            set { if (_sequence != value) SetValue(ref _sequence, nameof(Sequence), value); }
        }

        /// <summary>
        /// Same "Code: Description" format as CostSheet, for example "S1: Walls".
        /// </summary>
        public override string ToString() => $"{Code}: {Description}";
    }
}
