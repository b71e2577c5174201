/*
 * Defines a warehouse with a code, a description, and Active and Default flags, plus a link type
 * that mirrors those fields as hidden, non-editable columns. The lookup shows only active
 * warehouses, with ID and Description columns, sorted by description.
 */
using ObmeLor.Core;
using System;
using System.Linq;

namespace Selnoto.Classes
{
    [UserTracking(typeof(StockMovement))]
    public class StockWarehouse : Entity, IRemotable, IPersistent, IStockWarehouse, ILicense<WarehouseLicense>,
        IExportable, IImportable
    {
        public StockWarehouse()
        {
            // Sets the backing field directly, so a new warehouse starts active; Default stays
            // false, the bool default.
            fkp = true;
        }

        /// <summary>
        /// The code is shown and editable, and its editor is the unique-code type.
        /// </summary>
        [EditorSequence(1)]
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        public string Code { get => GetValue(ref fkn); set => SetValue(ref fkn, value); } string fkn;

        [EditorSequence(2)]
        [TextBoxEditor]
        public string Description { get => GetValue(ref fko); set => SetValue(ref fko, value); } string fko;

        [EditorSequence(3)]
        [CheckBoxEditor]
        public bool Active { get => GetValue(ref fkp); set => SetValue(ref fkp, value); } bool fkp;

        [EditorSequence(4)]
        [CheckBoxEditor]
        public bool Default { get => GetValue(ref fkq); set => SetValue(ref fkq, value); } bool fkq;
    }

    public class StockWarehouseLink : EntityLink<StockWarehouse>, IStockWarehouse
    {
        /// <summary>
        /// ID carries the lookup editor, so picking a warehouse sets the link.
        /// </summary>
        [LookupEditor(typeof(StockWarehouse))]
        public override Guid ID { get => GetValue(ref fkr); set => SetValue(ref fkr, value); } Guid fkr;

        [CodeEditor(Editable = Editable.Hidden)]
        public string Code { get => GetValue(ref fks); set => SetValue(ref fks, value); } string fks;

        [TextBoxEditor(Visible = Visible.Optional, Editable = Editable.Hidden)]
        public string Description { get => GetValue(ref fkt); set => SetValue(ref fkt, value); } string fkt;

        [CheckBoxEditor(Editable = Editable.Hidden)]
        public bool Active { get => GetValue(ref fku); set => SetValue(ref fku, value); } bool fku;

        [CheckBoxEditor(Editable = Editable.Hidden)]
        public bool Default { get => GetValue(ref fkv); set => SetValue(ref fkv, value); } bool fkv;
    }

    public class StockWarehouseLookups : EntityLookup<StockWarehouse>
    {
        /// <summary>
        /// Starts from no columns at all, so only ID and Description appear, with nothing inherited
        /// from the base.
        /// </summary>
        public override Columns<StockWarehouse> DefineColumns()
        {
            return Columns.None<StockWarehouse>()
                .Add(e => e.ID, e => e.Description);
        }

        public override Filter<StockWarehouse>? DefineFilter()
        {
            // Warehouses with Active set to false are left out of the lookup.
            return Filter<StockWarehouse>
                .Where(e => e.Active)
                .IsEqualTo(true);
        }

        public override SortOrder<StockWarehouse> DefineSortOrder()
        {
            return new SortOrder<StockWarehouse>(e => e.Description);
        }
    }
}
