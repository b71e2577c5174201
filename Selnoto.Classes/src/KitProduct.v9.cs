/*
 * Models one row of the many-to-many join between a Kit and a Product. Each row holds the product,
 * three kit condition links, a formula link, an integer multiplier, tags and a sequence number.
 * Every property uses the same guarded setter: an equal value is skipped, and any other value is
 * stored through SetValue and reported by OnPropertyChanged with old and new values read back
 * through the getter. The static constructor registers the default columns, and attributes supply
 * the editor order, security and delete actions.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Viewing, editing and deleting a KitProduct are all governed by Kit permissions. Deletion
    /// reuses CanEdit&lt;Kit&gt;, so anyone allowed to edit a kit can also remove its product rows.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<Kit>), CanEdit = typeof(CanEdit<Kit>), CanDelete = typeof(CanEdit<Kit>))]
    [UserTracking(typeof(Quote))]
    public class KitProduct : Entity, IPersistent, IRemotable, ISequenceable, IManyToMany<Kit, Product>, ILicense<QuotesManagementLicense>
    {
        KitLink _kit;
        ProductLink _product;
        int _multiplier;
        string _tags;
        long _sequence;

        KitConditionLink _condition1;
        KitConditionLink _condition2;
        KitConditionLink _condition3;
        KitFormulaLink _formula;

        /// <summary>
        /// A static constructor runs once per type, before the first instance is created or any
        /// static member is accessed. These four default columns (kit code, product code, product
        /// name and multiplier) are therefore registered a single time.
        /// </summary>
        static KitProduct()
        {
            DefaultColumns.Add<KitProduct>(x => x.Kit.Code);
            DefaultColumns.Add<KitProduct>(x => x.Product.Code);
            DefaultColumns.Add<KitProduct>(x => x.Product.Name);
            DefaultColumns.Add<KitProduct>(x => x.Multiplier);
        }

        /// <summary>
        /// Kit is declared with DeleteAction.Cascade while Product uses SetNull, so the two ends of
        /// the join declare different delete actions.
        /// </summary>
        [EntityRelationship(DeleteAction.Cascade)]
        [EditorSequence(1)]
        public KitLink Kit
        {
            get { return GetValue<KitLink>(typeof(KitLink), ref _kit, nameof(Kit)); }
            set
            {
                // Equals decides whether the new link counts as unchanged. When it does, nothing
                // is stored and no notification fires.
                if (Equals(_kit, value)) return;
                var old = Kit;
                SetValue<KitLink>(typeof(KitLink), ref _kit, nameof(Kit), value);
                var @new = Kit;
                OnPropertyChanged(nameof(Kit), old, @new);
            }
        }

        [EntityRelationship(DeleteAction.SetNull)]
        [EditorSequence(2)]
        public ProductLink Product
        {
            get { return GetValue<ProductLink>(typeof(ProductLink), ref _product, nameof(Product)); }
            set
            {
                if (Equals(_product, value)) return;
                var old = Product;
                SetValue<ProductLink>(typeof(ProductLink), ref _product, nameof(Product), value);
                var @new = Product;
                OnPropertyChanged(nameof(Product), old, @new);
            }
        }

        /// <summary>
        /// Condition1 to Condition3 are three separate links that nothing in this class relates to
        /// each other. EditorSequence 3, 4 and 5 only fix their order in the editor.
        /// </summary>
        [EditorSequence(3)]
        public KitConditionLink Condition1
        {
            get { return GetValue<KitConditionLink>(typeof(KitConditionLink), ref _condition1, nameof(Condition1)); }
            set
            {
                if (Equals(_condition1, value)) return;
                var old = Condition1;
                SetValue<KitConditionLink>(typeof(KitConditionLink), ref _condition1, nameof(Condition1), value);
                var @new = Condition1;
                OnPropertyChanged(nameof(Condition1), old, @new);
            }
        }

        [EditorSequence(4)]
        public KitConditionLink Condition2
        {
            get { return GetValue<KitConditionLink>(typeof(KitConditionLink), ref _condition2, nameof(Condition2)); }
            set
            {
                if (Equals(_condition2, value)) return;
                var old = Condition2;
                SetValue<KitConditionLink>(typeof(KitConditionLink), ref _condition2, nameof(Condition2), value);
                var @new = Condition2;
                OnPropertyChanged(nameof(Condition2), old, @new);
            }
        }

        [EditorSequence(5)]
        public KitConditionLink Condition3
        {
            get { return GetValue<KitConditionLink>(typeof(KitConditionLink), ref _condition3, nameof(Condition3)); }
            set
            {
                if (Equals(_condition3, value)) return;
                var old = Condition3;
                SetValue<KitConditionLink>(typeof(KitConditionLink), ref _condition3, nameof(Condition3), value);
                var @new = Condition3;
                OnPropertyChanged(nameof(Condition3), old, @new);
            }
        }

        [EditorSequence(6)]
        public KitFormulaLink Formula
        {
            get { return GetValue<KitFormulaLink>(typeof(KitFormulaLink), ref _formula, nameof(Formula)); }
            set
            {
                if (Equals(_formula, value)) return;
                var old = Formula;
                SetValue<KitFormulaLink>(typeof(KitFormulaLink), ref _formula, nameof(Formula), value);
                var @new = Formula;
                OnPropertyChanged(nameof(Formula), old, @new);
            }
        }

        [EditorSequence(7)]
        public int Multiplier
        {
            get { return GetValue<int>(typeof(int), ref _multiplier, nameof(Multiplier)); }
            set
            {
                // The setter accepts any int, including zero and negatives. It only skips a value
                // equal to the current one.
                if (_multiplier == value) return;
                var old = Multiplier;
                SetValue<int>(typeof(int), ref _multiplier, nameof(Multiplier), value);
                var @new = Multiplier;
                OnPropertyChanged(nameof(Multiplier), old, @new);
            }
        }

        [EditorSequence(8)]
        [TagsEditor("#", ";")]
        public string Tags
        {
            get { return GetValue<string>(typeof(string), ref _tags, nameof(Tags)); }
            set
            {
                if (string.Equals(_tags, value, System.StringComparison.Ordinal)) return;
                var old = Tags;
                SetValue<string>(typeof(string), ref _tags, nameof(Tags), value);
                var @new = Tags;
                OnPropertyChanged(nameof(Tags), old, @new);
            }
        }

        /// <summary>
        /// Sequence has a NullEditor and no EditorSequence, unlike every other property here. It is
        /// the 64-bit value that sits alongside the class's ISequenceable interface.
        /// </summary>
        [NullEditor()]
        public long Sequence
        {
            get { return GetValue<long>(typeof(long), ref _sequence, nameof(Sequence)); }
            set
            {
                if (_sequence == value) return;
                var old = Sequence;
                SetValue<long>(typeof(long), ref _sequence, nameof(Sequence), value);
                var @new = Sequence;
                OnPropertyChanged(nameof(Sequence), old, @new);
            }
        }
    }
}
