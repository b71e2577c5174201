/*
 * Attribute that attaches one Editable setting to a member, given at construction.
 */
using System;

namespace ObmeLor.Core
{
    public class EditableAttribute : Attribute
    {
        public Editable Editable { get; set; }

        public EditableAttribute(Editable editable)
        {
            Editable = editable;
        }
    }
}
