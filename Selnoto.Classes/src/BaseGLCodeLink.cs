/*
 * Base class for a GL code link embedded in another record. It extends EntityLink<GLCode> with the
 * linked code's Code, Description and PostedReference. Subclasses supply the ID property, and its
 * editor attribute picks which lookup fills it, as PurchaseGLCodeLink and SalesGLCodeLink do.
 * Every setter here follows the pattern described on Code.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public abstract class BaseGLCodeLink : EntityLink<GLCode>, IPostableFragment
    {
        private string code;
        private string description;
        private string postedReference;

        /// <summary>
        /// Shown but not editable here, unlike GLCode.Code, which has an enabled unique-code
        /// editor.
        /// </summary>
        [CodeEditor(Visible = Visible.Default, Editable = Editable.Disabled)]
        public string Code
        {
            get
            {
                return GetValue<string>(typeof(String), ref code, nameof(Code));
            }
            set
            {
                // The ordinal check runs against the raw field, so a case change such as abc to
                // ABC counts as a change, while equal text or null over null returns before
                // SetValue and before any event.
                if ( string.Equals(code, value, StringComparison.Ordinal) )
                    return;
                // The old value is read through the getter before SetValue and the new one
                // afterwards, so OnPropertyChanged reports both sides as the getter returns them.
                Object oldvalue = Code;
                SetValue<string>(typeof(String), ref code, nameof(Code), value);
                OnPropertyChanged(nameof(Code), oldvalue, Code);
            }
        }

        [TextBoxEditor(Editable = Editable.Disabled)]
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
        /// NullEditor, where Code and Description get visible editors.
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
    }
}
