/*
 * Defines the consignment type record, a link that refers to one by ID, and the lookup that lists
 * types for picking. The link's ID is chosen in a code popup over ConsignmentType, while its Code
 * and Description are shown but disabled. The lookup supplies its columns, a filter and a sort
 * order. Types marked Hidden are left out of that list but are not deleted, so links that already
 * hold their ID still refer to them. Every property compares, stores under its own name, then
 * reports old and new values.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Catalogue of consignment kinds; Code is edited as a unique code and Hidden retires a type
    /// without deleting it.
    /// </summary>
    [UserTracking(typeof(Consignment))]
    public class ConsignmentType : Entity, IPersistent, IRemotable, ILicense<LogisticsLicense>, IImportable, IExportable, IMergeable
    {

        [EditorSequence(1)]
        [UniqueCodeEditor(Visible=Visible.Default, Editable=Editable.Enabled)]
        public string Code
        {
            get { return GetValue<string>(nameof(Code)); }
            set
            {
                // String == compares text by value, so assigning the same code again, or null over
                // null, returns early and raises no event.
                if (Code == value) return;
                string from = Code;
                SetValue(nameof(Code), value);
                // The new value is read back from the store rather than taken from the argument,
                // so the event reports what GetValue returns after the write.
                string to = Code;
                OnPropertyChanged(nameof(Code), from, to);
            }
        }

        [EditorSequence(2)]
        [TextBoxEditor]
        public string Description
        {
            get { return GetValue<string>(nameof(Description)); }
            set
            {
                if (Description == value) return;
                string from = Description;
                SetValue(nameof(Description), value);
                string to = Description;
                OnPropertyChanged(nameof(Description), from, to);
            }
        }

        [EditorSequence(3)]
        [CheckBoxEditor]
        public bool Hidden
        {
            get { return GetValue<bool>(nameof(Hidden)); }
            set
            {
                if (Hidden == value) return;
                var from = Hidden;
                SetValue(nameof(Hidden), value);
                OnPropertyChanged(nameof(Hidden), from, Hidden);
            }
        }
    }

    /// <summary>
    /// Reference to a consignment type chosen by its code; Code and Description mirror the linked
    /// type and are read-only.
    /// </summary>
    public class ConsignmentTypeLink : EntityLink<ConsignmentType>
    {
        [EditorSequence(1)]
        [CodePopupEditor(typeof(ConsignmentType))]
        public override Guid ID
        {
            get { return GetValue<Guid>(nameof(ID)); }
            set
            {
                // Guid == compares the whole value, so choosing the same type again in the popup
                // raises no change.
                if (ID == value) return;
                var from = ID;
                SetValue(nameof(ID), value);
                OnPropertyChanged(nameof(ID), from, ID);
            }
        }
        
        /// <summary>
        /// Disabled in the editor, so a user can't type over it; the setter still accepts values
        /// assigned from code.
        /// </summary>
        [EditorSequence(2)]
        [CodeEditor(Visible=Visible.Default, Editable=Editable.Disabled)]
        public string Code
        {
            get { return GetValue<string>(nameof(Code)); }
            set
            {
                if (Code == value) return;
                string from = Code;
                SetValue(nameof(Code), value);
                string to = Code;
                OnPropertyChanged(nameof(Code), from, to);
            }
        }
        
        [EditorSequence(3)]
        [TextBoxEditor(Editable=Editable.Disabled)]
        public string Description
        {
            get { return GetValue<string>(nameof(Description)); }
            set
            {
                if (Description == value) return;
                string from = Description;
                SetValue(nameof(Description), value);
                string to = Description;
                OnPropertyChanged(nameof(Description), from, to);
            }
        }
    }

    /// <summary>
    /// Pick list for consignment types: only types that are not hidden, sorted by code.
    /// </summary>
    public class ConsignmentTypeLookups : EntityLookup<ConsignmentType>
    {
        public override Columns<ConsignmentType> DefineColumns()
        {
            // Columns.None starts from an empty set, so only ID, Code and Description appear;
            // Hidden is not shown, since the filter already drops hidden rows.
            return Columns.None<ConsignmentType>().Add(x => x.ID, x => x.Code, x => x.Description);
        }

        public override Filter<ConsignmentType> DefineFilter()
        {
            // Keeps only rows whose Hidden flag is false, so a type hidden after it was linked
            // stays referenced by its ID but is no longer offered for new picks.
            return Filter<ConsignmentType>.Where(x => x.Hidden).IsEqualTo(false);
        }

        public override SortOrder<ConsignmentType> DefineSortOrder()
        {
            // Ascending by Code, so types with codes AIR, ROAD and SEA are listed in that order
            // regardless of the order they were created in.
            return new SortOrder<ConsignmentType>(x => x.Code, SortDirection.Ascending);
        }
    }
}
