/*
 * Defines purchase order categories, the link used to point at a category, a category lookup,
 * category-to-digital-form records, and purchase order documents and forms. Every property setter
 * writes through SetValue and raises OnPropertyChanged only when the value it returns differs from
 * the value read before the write. The new value is passed to OnPropertyChanged by reading the
 * property back, not as the raw argument. Both digital-form lookups offer only active forms whose
 * AppliesTo is "PurchaseOrder".
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(PurchaseOrder))]
    public class PurchaseOrderCategory : Entity, IPersistent, IRemotable, ILicense<LogisticsLicense>
    {
        [EditorSequence(1)]
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        public string Code
        {
            get => GetValue<string>(nameof(Code));
            set
            {
                // The old value must be read through the getter before SetValue runs, or it would
                // already hold the new value and no change would be reported.
                var _old = Code;
                // The comparison is ordinal, so a case-only edit such as "po" to "PO" counts as a
                // change and raises the event.
                if (!string.Equals(SetValue<string>(ref field, nameof(Code), value), _old, StringComparison.Ordinal))
                    OnPropertyChanged(nameof(Code), _old, Code);
            }
        }
        
        [EditorSequence(2)]
        [TextBoxEditor]
        public string Description
        {
            get => GetValue<string>(nameof(Description));
            set
            {
                var _old = Description;
                if (!string.Equals(SetValue<string>(ref field, nameof(Description), value), _old, StringComparison.Ordinal))
                    OnPropertyChanged(nameof(Description), _old, Description);
            }
        }
        
        [EditorSequence(3)]
        [CheckBoxEditor]
        public bool Hidden
        {
            get => GetValue<bool>(nameof(Hidden));
            set
            {
                var _old = Hidden;
                // Equals boxes both bools and compares them by value, so writing true over true
                // raises no event.
                if (!Equals(SetValue<bool>(ref field, nameof(Hidden), value), _old))
                    OnPropertyChanged(nameof(Hidden), _old, Hidden);
            }
        }

        [NullEditor]
        public bool IsDefault
        {
            get => GetValue<bool>(nameof(IsDefault));
            set
            {
                var _old = IsDefault;
                if (!Equals(SetValue<bool>(ref field, nameof(IsDefault), value), _old))
                    OnPropertyChanged(nameof(IsDefault), _old, IsDefault);
            }
        }
    }

    [Caption("Digital Forms")]
    [EntitySecurity(CanView = typeof(CanView<PurchaseOrderCategory>), CanEdit = typeof(CanEdit<PurchaseOrderCategory>), CanDelete = typeof(CanEdit<PurchaseOrderCategory>))]
    public class PurchaseOrderCategoryForm :
        Entity, 
        IRemotable, 
        IPersistent, 
        ISequenceable,
        IOneToMany<PurchaseOrderCategory>,
        IDigitalForm<PurchaseOrder>,
        ILicense<TaskManagementLicense>
    {
        [NullEditor]
        public PurchaseOrderCategoryLink Category
        {
            get => GetValue<PurchaseOrderCategoryLink>(nameof(Category));
            set
            {
                // Captured before the write so the event can carry both the previous and the
                // current link.
                var _old = Category;
                // The type argument to SetValue is inferred from the field, and Equals(object,
                // object) decides whether a change is reported.
                if (!Equals(SetValue(ref field, nameof(Category), value), _old))
                    OnPropertyChanged(nameof(Category), _old, Category);
            }
        }

        [NullEditor]
        [Obsolete("Being Replaced by Form")]
        [ObsoleteProperty(nameof(Form))]
        public QAFormLink QAForm
        {
            get => GetValue<QAFormLink>(nameof(QAForm));
            set
            {
                var _old = QAForm;
                if (!Equals(SetValue(ref field,nameof(QAForm), value), _old))
                    OnPropertyChanged(nameof(QAForm), _old, QAForm);
            }
        }

        [LookupDefinition(typeof(DigitalFormLookup))]
        public DigitalFormLink Form
        {
            get => GetValue<DigitalFormLink>(nameof(Form));
            set
            {
                var _old = Form;
                // Same pattern as the other setters; the lookup that limits which forms can be
                // chosen here is DigitalFormLookup, named in the attribute above.
                if(!Equals(SetValue(ref field, nameof(Form), value), _old))
                    OnPropertyChanged(nameof(Form), _old, Form);
            }
        }

        [NullEditor]
        public long Sequence
        {
            get => GetValue<long>(nameof(Sequence));
            set
            {
                var _old = Sequence;
                if (!Equals(SetValue(ref field, nameof(Sequence), value), _old))
                    OnPropertyChanged(nameof(Sequence), _old, Sequence);
            }
        }

        /// <summary>
        /// Supplies the choices for the Form property. The filter ignores the items argument, so
        /// every row gets the same list of forms.
        /// </summary>
        private class DigitalFormLookup : LookupDefinitionGenerator<DigitalForm, PurchaseOrderCategoryForm>
        {
            public override Filter<DigitalForm> DefineFilter(PurchaseOrderCategoryForm[] items)
            {
                // Two conditions joined with And: Active must be true and AppliesTo must equal the
                // exact string "PurchaseOrder".
                return Filter<DigitalForm>.Where(x => x.Active)
                                          .IsEqualTo(true)
                                          .And(x => x.AppliesTo)
                                          .IsEqualTo("PurchaseOrder");
            }

            public override Columns<PurchaseOrderCategoryForm> DefineFilterColumns()
            {
                // No filter columns are requested, which matches a filter that reads nothing from
                // the rows being edited.
                return Columns.None<PurchaseOrderCategoryForm>();
            }
        }
    }

    public class PurchaseOrderCategoryLink : EntityLink<PurchaseOrderCategory>
    {
        [EditorSequence(1)]
        [CodePopupEditor(typeof(PurchaseOrderCategory))]
        public override Guid ID
        {
            get => GetValue<Guid>(nameof(ID));
            set
            {
                // Unlike the other setters, this one compares before writing, so SetValue is not
                // called at all when the new ID equals the current one.
                if (Equals(ID, value))
                    return;
                var _old = ID;
                SetValue(ref field, nameof(ID), value);
                // Reached only after the guard above, so this event always reports a real change
                // of ID.
                OnPropertyChanged(nameof(ID), _old, ID);
            }
        }

        [EditorSequence(2)]
        [CodeEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
        public string Code
        {
            get => GetValue<string>(nameof(Code));
            set
            {
                var _old = Code;
                if (!string.Equals(SetValue<string>(ref field, nameof(Code), value), _old,StringComparison.Ordinal))
                    OnPropertyChanged(nameof(Code), _old, Code);
            }
        }


        [EditorSequence(3)]
        [TextBoxEditor(Editable = Editable.Hidden)]
        public string Description
        {
            get => GetValue<string>(nameof(Description));
            set
            {
                var _old = Description;
                if (!string.Equals(SetValue<string>(ref field, nameof(Description), value), _old,StringComparison.Ordinal))
                    OnPropertyChanged(nameof(Description), _old,Description);
            }
        }
    }

    public class PurchaseOrderCategoryLookups : EntityLookup<PurchaseOrderCategory>
    {
        /// <summary>
        /// Returns ID, Code and Description, the same three values that PurchaseOrderCategoryLink
        /// carries.
        /// </summary>
        public override Columns<PurchaseOrderCategory> DefineColumns()
        {
            return Columns.None<PurchaseOrderCategory>()
                          .Add(x => x.ID, x => x.Code, x => x.Description);
        }

        public override Filter<PurchaseOrderCategory> DefineFilter()
        {
            // Categories with Hidden set to true are left out of this lookup.
            return Filter<PurchaseOrderCategory>.Where(x => x.Hidden)
                                                .IsEqualTo(false);
        }

        /// <summary>
        /// Orders the lookup rows by Code.
        /// </summary>
        public override SortOrder<PurchaseOrderCategory> DefineSortOrder() => new SortOrder<PurchaseOrderCategory>(x => x.Code);
    }


    [UserTracking(typeof(Bill))]
    [EntitySecurity(CanView = typeof(CanView<PurchaseOrder>), CanEdit = typeof(CanEdit<PurchaseOrder>), CanDelete = typeof(CanEdit<PurchaseOrder>))]
    public class PurchaseOrderDocument : EntityDocument<PurchaseOrderLink>,
        IManyToMany<PurchaseOrder, Document>,
        ILicense<AccountsPayableLicense>
    {
    }

    [EntitySecurity(CanView = typeof(CanView<PurchaseOrder>), CanEdit = typeof(CanEdit<PurchaseOrder>), CanDelete = typeof(CanEdit<PurchaseOrder>))]
    public class PurchaseOrderForm : MovableEntityForm<PurchaseOrder, PurchaseOrderLink, PurchaseOrderForm>,
        IDigitalForm<PurchaseOrder>
    {
        /// <summary>
        /// Returns the fixed prefix "PF" for this form type's auto-incremented values.
        /// </summary>
        public override string AutoIncrementPrefix()
        {
            return "PF";
        }
    }

    /// <summary>
    /// Uses the same filter as DigitalFormLookup, so PurchaseOrderForm and
    /// PurchaseOrderCategoryForm offer the same set of digital forms.
    /// </summary>
    public class DigitalFormPurchaseOrderFormLookups : LookupDefinitionGenerator<DigitalForm, PurchaseOrderForm>
    {
        public override Filter<DigitalForm> DefineFilter(PurchaseOrderForm[] items)
        {
            // The filter does not read the items array, so the result is the same whatever rows
            // are passed in.
            return Filter<DigitalForm>.Where(x => x.Active)
                .IsEqualTo(true)
                .And(x => x.AppliesTo)
                .IsEqualTo("PurchaseOrder");
        }

        public override Columns<PurchaseOrderForm> DefineFilterColumns()
        {
            // No columns are needed, because the filter depends only on fields of DigitalForm.
            return Columns.None<PurchaseOrderForm>();
        }
    }

}
