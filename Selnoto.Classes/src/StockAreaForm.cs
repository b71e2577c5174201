/*
 * Declares a stock area that belongs to a warehouse and has a code, a description and an active
 * flag. It also declares a link that mirrors the code, description and warehouse. A lookup offers
 * only active areas, loading just ID, code and description, sorted by code.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(StockMovement))]
    public class StockArea : Entity, IRemotable, IPersistent, IStockArea, ILicense<WarehouseLicense>, IExportable, IImportable
    {
        private bool _active;
        private string _code;
        private string _description;
        private StockWarehouseLink _warehouse;

        /// <summary>
        /// New areas start active, so they appear in the lookup until the flag is cleared.
        /// </summary>
        public StockArea()
        {
            _active = true;
        }

        /// <summary>
        /// Active is declared first but has sequence 4, so editor order follows EditorSequence, not
        /// declaration order.
        /// </summary>
        [CheckBoxEditor]
        [EditorSequence(4)]
        public bool Active { get => GetValue(ref _active); set => SetValue(ref _active, value); }

        [EditorSequence(1)]
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        public string Code { get => GetValue(ref _code); set => SetValue(ref _code, value); }

        [EditorSequence(2)]
        [TextBoxEditor]
        public string Description { get => GetValue(ref _description); set => SetValue(ref _description, value); }

        [EditorSequence(3)]
        public StockWarehouseLink Warehouse { get => GetValue(ref _warehouse); set => SetValue(ref _warehouse, value); }
    }

    public class StockAreaLink : EntityLink<StockArea>, IStockArea
    {
        private Guid _iD;
        private string _code;
        private string _description;
        private StockWarehouseLink _warehouse;

        [LookupEditor(typeof(StockArea))]
        public override Guid ID { get => GetValue(ref _iD); set => SetValue(ref _iD, value); }

        /// <summary>
        /// The link's Code stays visible with hidden editing. Description is hidden, and Warehouse
        /// has a null editor.
        /// </summary>
        [CodeEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
        public string Code { get => GetValue(ref _code); set => SetValue(ref _code, value); }

        [TextBoxEditor(Editable = Editable.Hidden)]
        public string Description { get => GetValue(ref _description); set => SetValue(ref _description, value); }

        [NullEditor]
        public StockWarehouseLink Warehouse { get => GetValue(ref _warehouse); set => SetValue(ref _warehouse, value); }
    }

    public class StockAreaLoookups : EntityLookup<StockArea>
    {
        public override Columns<StockArea> DefineColumns()
        {
            // Starts from an empty column set and adds three columns, so Warehouse and Active are
            // not loaded into lookup rows.
            return Columns.None<StockArea>()
                .Add(x => x.ID)
                .Add(x => x.Code)
                .Add(x => x.Description);
        }

        public override Filter<StockArea> DefineFilter()
        {
            // Inactive areas are excluded here, which is why the constructor defaults Active to
            // true.
            return Filter<StockArea>.Where(x => x.Active).IsEqualTo(true);
        }

        public override SortOrder<StockArea>? DefineSortOrder()
        {
            return new SortOrder<StockArea>(x => x.Code);
        }
    }
}
