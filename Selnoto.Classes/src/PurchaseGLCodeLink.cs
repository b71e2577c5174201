/*
 * GL code link for purchase records. It overrides ID as a required column whose combo lookup is
 * PurchaseGlCodeLookupGeneratorGenerator, so only codes flagged Expense and not hidden are
 * offered.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class PurchaseGLCodeLink : BaseGLCodeLink
    {
        private Guid id;

        [RequiredColumn]
        [ComboLookupEditor(typeof(PurchaseGlCodeLookupGeneratorGenerator))]
        public override Guid ID
        {
            get
            {
                return GetValue<Guid>(typeof(Guid), ref id, nameof(ID));
            }
            set
            {
                if ( id == value )
                    return;
                Object oldvalue = ID;
                SetValue<Guid>(typeof(Guid), ref id, nameof(ID), value);
                OnPropertyChanged(nameof(ID), oldvalue, ID);
            }
        }

    }
}
