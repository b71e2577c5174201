/*
 * GLCode entity with a code, description, Income, Expense and Hidden flags, and a posted
 * reference, each stored through GetValue and SetValue with change notification. The flags drive
 * the lookups: the sales generator offers codes with Income set, the purchase generator those with
 * Expense set, and both leave out Hidden codes. Nothing in this class stops a code from having
 * both flags, in which case it appears in both lists.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Changes are tracked under Product, and the class declares itself a postable fragment of
    /// invoices, bills and purchase orders.
    /// </summary>
    [UserTracking(typeof(Product))]
    public class GLCode : Entity, IRemotable, IPersistent, ILicense<CoreLicense>, IExportable, IImportable, IMergeable,
        IPostableFragment<Invoice>, IPostableFragment<Bill>, IPostableFragment<PurchaseOrder>
    {
        /// <summary>
        /// Backing fields, reached only through GetValue and SetValue in the accessors.
        /// </summary>
        private string code;
        private string description;
        private Boolean income;
        private Boolean expense;
        private Boolean hidden;

        private string postedReference;

        /// <summary>
        /// Code is editable here through a unique-code editor, while the link classes show it
        /// read-only.
        /// </summary>
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        public string Code
        {
            get
            {
                return GetValue<string>(typeof(String), ref code, nameof(Code));
            }
            set
            {
                // Ordinal check on the raw field, so abc to ABC counts as a change, and equal text
                // returns with no SetValue and no event.
                if ( string.Equals(code, value, StringComparison.Ordinal) )
                    return;
                // The old value is captured through the getter before SetValue, so
                // OnPropertyChanged reports both sides.
                Object oldvalue = Code;
                SetValue<string>(typeof(String), ref code, nameof(Code), value);
                OnPropertyChanged(nameof(Code), oldvalue, Code);
            }
        }

        [TextBoxEditor()]
        public string Description
        {
            get
            {
                return GetValue<string>(typeof(String), ref description, nameof(Description));
            }
            set
            {
                if ( string.Equals(description, value, StringComparison.Ordinal) )
                    return;
                Object oldvalue = Description;
                SetValue<string>(typeof(String), ref description, nameof(Description), value);
                OnPropertyChanged(nameof(Description), oldvalue, Description);
            }
        }

        /// <summary>
        /// Income places a code in the sales lookup, because SalesGlCodeLookupGeneratorGenerator
        /// filters on Income being true.
        /// </summary>
        [CheckBoxEditor()]
        public Boolean Income
        {
            get
            {
                return GetValue<Boolean>(typeof(Boolean), ref income, nameof(Income));
            }
            set
            {
                if ( income == value )
                    return;
                Object oldvalue = Income;
                SetValue<Boolean>(typeof(Boolean), ref income, nameof(Income), value);
                OnPropertyChanged(nameof(Income), oldvalue, Income);
            }
        }

        /// <summary>
        /// Expense places a code in the purchase lookup through
        /// PurchaseGlCodeLookupGeneratorGenerator.
        /// </summary>
        [CheckBoxEditor()]
        public Boolean Expense
        {
            get
            {
                return GetValue<Boolean>(typeof(Boolean), ref expense, nameof(Expense));
            }
            set
            {
                if ( expense == value )
                    return;
                Object oldvalue = Expense;
                SetValue<Boolean>(typeof(Boolean), ref expense, nameof(Expense), value);
                OnPropertyChanged(nameof(Expense), oldvalue, Expense);
            }
        }


        /// <summary>
        /// Hidden codes are left out of every lookup built by BaseGLCodeLookupGenerator, whatever
        /// their Income or Expense flags.
        /// </summary>
        [CheckBoxEditor()]
        public Boolean Hidden
        {
            get
            {
                return GetValue<Boolean>(typeof(Boolean), ref hidden, nameof(Hidden));
            }
            set
            {
                // A plain bool compare; setting the same value returns before SetValue, so no
                // event is raised.
                if ( hidden == value )
                    return;
                Object oldvalue = Hidden;
                SetValue<Boolean>(typeof(Boolean), ref hidden, nameof(Hidden), value);
                OnPropertyChanged(nameof(Hidden), oldvalue, Hidden);
            }
        }

        /// <summary>
        /// NullEditor, where the other fields get visible editors.
        /// </summary>
        [NullEditor()]
        public string PostedReference
        {
            get
            {
                return GetValue<string>(typeof(String), ref postedReference, nameof(PostedReference));
            }
            set
            {
                if ( string.Equals(postedReference, value, StringComparison.Ordinal) )
                    return;
                Object oldvalue = PostedReference;
                SetValue<string>(typeof(String), ref postedReference, nameof(PostedReference), value);
                OnPropertyChanged(nameof(PostedReference), oldvalue, PostedReference);
            }
        }

        /// <summary>
        /// Conventional method for identifying a GLCode from a string:
        /// Code: Description
        /// </summary>
        public override string ToString()
        {
            // Null Code or Description becomes empty text in interpolation, so code 4000 with no
            // description prints as 4000: followed by nothing.
            return $"{Code}: {Description}";
        }

    }
}
