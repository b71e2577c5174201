/*
 * Provides a link to a ReceiptType that keeps its own ID, code and description, with the ID chosen
 * through a lookup editor over receipt types. ReceiptTypeLookups lists the ID, code and
 * description columns sorted by code.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class ReceiptTypeLink : EntityLink<ReceiptType>
    {

        private Guid id;

        /// <summary>
        /// Overrides the base ID with a backing field of its own. A change raises a notification
        /// under ID carrying the old and new GUIDs, and reassigning an equal GUID raises nothing.
        /// </summary>
        [LookupEditor(typeof(ReceiptType))]
        public override Guid ID
        {
            get => GetValue(ref id);
            set
            {
                if (id == value)
                    return;
                var oldValue = ID;
                SetValue(ref id, value);
                var newValue = ID;

                OnPropertyChanged(nameof(ID), oldValue, newValue);
            }
        }

        private string code;

        /// <summary>
        /// The code is hidden in the editor, while the description below is shown but not editable.
        /// </summary>
        [CodeEditor(
            Visible = Visible.Hidden
        )]
        public string Code
        {
            get => GetValue(ref code);
            set
            {
                if (string.Equals(code, value, StringComparison.Ordinal))
                    return;

                var oldValue = Code;
                SetValue(ref code, value);
                var newValue = Code;

                OnPropertyChanged(nameof(Code), oldValue, newValue);
            }
        }

        private string description;

        [TextBoxEditor(
            Editable = Editable.Hidden
        )]
        public string Description
        {
            get => GetValue(ref description);
            set
            {
                // Ordinal comparison, so a description that differs only in case is treated as a
                // change.
                if (string.Equals(description, value, StringComparison.Ordinal))
                    return;

                var oldValue = Description;
                SetValue(ref description, value);
                var newValue = Description;

                OnPropertyChanged(nameof(Description), oldValue, newValue);
            }
        }

        /// <summary>
        /// Uses the same format as ReceiptType.ToString, so a link prints like its type when the
        /// code and description match.
        /// </summary>
        public override string ToString() => $"{Code}: {Description}";
    }

    public class ReceiptTypeLookups : EntityLookup<ReceiptType>
    {
        public override Columns<ReceiptType> DefineColumns()
        {
            return Columns.None<ReceiptType>()
                .Add(
                     x => x.ID,
                     x => x.Code,
                     x => x.Description
                );
        }

        public override Filter<ReceiptType> DefineFilter()
        {
            return null;
        }

        public override SortOrder<ReceiptType> DefineSortOrder()
        {
            // Sorted by code alone, ascending, so types that share a code have no secondary order.
            return new SortOrder<ReceiptType>( x => x.Code, SortDirection.Ascending );
        }
    }
}
