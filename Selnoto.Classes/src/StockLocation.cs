/*
 * Defines the stock location entity: a coded, described place in a warehouse and area, optionally
 * tied to a job, with flags, a holdings figure and stocktake scheduling fields. Every property
 * setter follows one pattern: it skips writes equal to the stored field and otherwise reports the
 * old and new values through OnPropertyChanged. DoPropertyChanged watches LastStocktake and
 * StocktakeFrequency and recomputes NextStocktake from both through CalculateNextStockTake, so
 * NextStocktake tracks them unless written directly afterwards. Two nested lookup generators
 * narrow the Area picker to one warehouse's active areas and the Stocktake picker to stocktake
 * batches.
 */
using System;
using System.Linq;
using ObmeLor.Core;
using ObmeLor.Integration;

namespace Selnoto.Classes
{
    /// <summary>
    /// View, edit and delete permissions all come from the warehouse, and deleting a location is
    /// gated by the same CanEdit&lt;StockWarehouse&gt; type as editing.
    /// </summary>
    [UserTracking(typeof(StockMovement))]
    [EntitySecurity(CanView = typeof(CanView<StockWarehouse>), CanEdit = typeof(CanEdit<StockWarehouse>), CanDelete = typeof(CanEdit<StockWarehouse>))]
    public class StockLocation: Entity, IRemotable, IPersistent, IStockLocation, ILicense<WarehouseLicense>, IExportable, IImportable
    {
        /// <summary>
        /// Backing fields are read and written through GetValue and SetValue in the properties,
        /// except in the constructor, which assigns the three stocktake dates directly.
        /// </summary>
        private string _code;
        private string _description;
        private StockWarehouseLink _warehouse;
        private StockAreaLink _area;
        private JobLink _job;
        private StockLocationType _type;
        private bool _active;
        private bool _default;
        private bool _favourite;
        private double _holdings;
        private DateTime _lastStocktake;
        private StockTakeFrequency _stocktakeFrequency;
        private DateTime _nextStocktake;
        private DateTime _currentStocktake;
        private StockMovementBatchLink _stocktake;

        [UniqueCodeEditor]
        [EditorSequence(1)]
        public string Code
        {
            get => GetValue<string>(ref _code);
            // The early return compares the raw field ordinally, so a change only in letter case
            // still counts as a change. The was and now values are read through the getter, so the
            // notification carries what GetValue returns rather than the raw field.
            set { if (string.Equals(_code, value, StringComparison.Ordinal)) return; var was = Code; SetValue<string>(ref _code, value); var now = Code; OnPropertyChanged("Code", was, now); }
        }

        [TextBoxEditor()]
        [EditorSequence(2)]
        public string Description
        {
            get => GetValue<string>(ref _description);
            set { if (string.Equals(_description, value, StringComparison.Ordinal)) return; var was = Description; SetValue<string>(ref _description, value); var now = Description; OnPropertyChanged("Description", was, now); }
        }

        /// <summary>
        /// Warehouse and Area both cascade on delete, and the Area lookup filters on the
        /// Warehouse.ID of the locations being edited.
        /// </summary>
        [EntityRelationship(DeleteAction.Cascade)]
        [EditorSequence(3)]
        public StockWarehouseLink Warehouse
        {
            get => GetValue<StockWarehouseLink>(ref _warehouse);
            // object.Equals treats two nulls as equal and otherwise defers to the link type's own
            // Equals to decide whether the write is skipped.
            set { var obj = this; if (object.Equals(_warehouse, value)) return; var was = obj.Warehouse; SetValue<StockWarehouseLink>(ref _warehouse, value); var now = obj.Warehouse; OnPropertyChanged("Warehouse", was, now); }
        }

        [LookupDefinition(typeof(StockAreaLookup))]
        [EntityRelationship(DeleteAction.Cascade)]
        [EditorSequence(4)]
        public StockAreaLink Area
        {
            get => GetValue<StockAreaLink>(ref _area);
            set { var obj = this; if (object.Equals(_area, value)) return; var was = obj.Area; SetValue<StockAreaLink>(ref _area, value); var now = obj.Area; OnPropertyChanged("Area", was, now); }
        }

        [EditorSequence(5)]
        public JobLink Job
        {
            get => GetValue<JobLink>(ref _job);
            set { if (object.Equals(_job, value)) return; var was = Job; SetValue<JobLink>(ref _job, value); var now = Job; OnPropertyChanged("Job", was, now); }
        }

        [EnumLookupEditor(typeof(StockLocationType))]
        [EditorSequence(6)]
        public StockLocationType Type
        {
            get => GetValue<StockLocationType>(ref _type);
            set { var obj = this; if (_type == value) return; var was = obj.Type; SetValue<StockLocationType>(ref _type, value); var now = obj.Type; OnPropertyChanged("Type", was, now); }
        }

        [EditorSequence(7)]
        public bool Active
        {
            get => GetValue<bool>(ref _active);
            set { if (_active == value) return; var was = Active; SetValue<bool>(ref _active, value); var now = Active; OnPropertyChanged("Active", was, now); }
        }

        [EditorSequence(8)]
        public bool Default
        {
            get => GetValue<bool>(ref _default);
            set { var obj = this; if (_default == value) return; var was = obj.Default; SetValue<bool>(ref _default, value); var now = obj.Default; OnPropertyChanged("Default", was, now); }
        }
        
        [EditorSequence(9)]
        public bool Favourite
        {
            get => GetValue<bool>(ref _favourite);
            set { var obj = this; if (_favourite == value) return; var was = obj.Favourite; SetValue<bool>(ref _favourite, value); var now = obj.Favourite; OnPropertyChanged("Favourite", was, now); }
        }

        /// <summary>
        /// Holdings is declared as an aggregate over StockLocationHoldings and its editor is
        /// protected. The setter applies no rule of its own beyond the shared change pattern.
        /// </summary>
        [Aggregate(typeof(StockLocationHoldings))]
        [DoubleEditor(Editable = Editable.Protected)]
        [EditorSequence(10)]
        public double Holdings
        {
            get => GetValue<double>(ref _holdings);
            // Plain == on doubles never finds NaN equal to NaN, so writing NaN always raises a
            // change.
            set { var obj = this; if (_holdings == value) return; var was = obj.Holdings; SetValue<double>(ref _holdings, value); var now = obj.Holdings; OnPropertyChanged("Holdings", was, now); }
        }

        /// <summary>
        /// The four Stocktake-group editors are ordered 1 to 4 within that group, apart from the
        /// main sequence 1 to 10.
        /// </summary>
        [DateEditor()]
        [EditorSequence("Stocktake", 1)]
        public DateTime LastStocktake
        {
            get => GetValue<DateTime>(ref _lastStocktake);
            // DateTime.Equals compares ticks only, so two values that differ only in Kind count as
            // equal and the write is skipped.
            set { var obj = this; if (DateTime.Equals(_lastStocktake, value)) return; var was = obj.LastStocktake; SetValue<DateTime>(ref _lastStocktake, value); var now = obj.LastStocktake; OnPropertyChanged("LastStocktake", was, now); }
        }

        [EnumLookupEditor(typeof(StockTakeFrequency))]
        [EditorSequence("Stocktake", 2)]
        public StockTakeFrequency StocktakeFrequency
        {
            get => GetValue<StockTakeFrequency>(ref _stocktakeFrequency);
            set { var obj = this; if (_stocktakeFrequency == value) return; var was = obj.StocktakeFrequency; SetValue<StockTakeFrequency>(ref _stocktakeFrequency, value); var now = obj.StocktakeFrequency; OnPropertyChanged("StocktakeFrequency", was, now); }
        }

        [DateEditor]
        [EditorSequence("Stocktake", 3)]
        public DateTime NextStocktake
        {
            get => GetValue<DateTime>(ref _nextStocktake);
            set { var obj = this; if (DateTime.Equals(_nextStocktake, value)) return; var was = obj.NextStocktake; SetValue<DateTime>(ref _nextStocktake, value); var now = obj.NextStocktake; OnPropertyChanged("NextStocktake", was, now); }
        }

        /// <summary>
        /// NullEditor hides this field from editing, and the Obsolete attribute gives a warning,
        /// not an error. The Stocktake batch link below sits in the same group.
        /// </summary>
        [NullEditor]
        [Obsolete("Replaced with StocktakeLink", false)]
        public DateTime CurrentStocktake
        {
            get => GetValue<DateTime>(ref _currentStocktake);
            set { var obj = this; if (DateTime.Equals(_currentStocktake, value)) return; var was = obj.CurrentStocktake; SetValue<DateTime>(ref _currentStocktake, value); var now = obj.CurrentStocktake; OnPropertyChanged("CurrentStocktake", was, now); }
        }

        [LookupDefinition(typeof(StocktakeLookup))]
        [EditorSequence("Stocktake", 4)]
        public StockMovementBatchLink Stocktake
        {
            get => GetValue<StockMovementBatchLink>(ref _stocktake);
            set { var obj = this; if (object.Equals(_stocktake, value)) return; var was = obj.Stocktake; SetValue<StockMovementBatchLink>(ref _stocktake, value); var now = obj.Stocktake; OnPropertyChanged("Stocktake", was, now); }
        }

        /// <summary>
        /// Adds one period to last for the given frequency. If last counts as empty under IsEmpty,
        /// the result is DateTime.Today instead. Any frequency without an arm, such as Never,
        /// yields DateTime.MinValue. The month-based arms use AddMonths, which clamps to the last
        /// valid day. For example, a last date on the 31st with Monthly lands on the 30th or
        /// earlier when the next month is shorter.
        /// </summary>
        private static DateTime CalculateNextStockTake(DateTime last, StockTakeFrequency frequency)
        {
            // Because the addition is wrapped in a Func, it runs only when the date is not empty.
            DateTime CheckDate(DateTime date, Func<DateTime> action) => !date.IsEmpty() ? action.Invoke() : DateTime.Today;
            return frequency switch
            {
                StockTakeFrequency.Daily => CheckDate(last, () => last.AddDays(1)),
                StockTakeFrequency.Weekly => CheckDate(last, () => last.AddDays(7)),
                StockTakeFrequency.Fortnightly => CheckDate(last, () => last.AddDays(14)),
                StockTakeFrequency.Monthly => CheckDate(last, () => last.AddMonths(1)),
                StockTakeFrequency.Quarterly => CheckDate(last, () => last.AddMonths(3)),
                StockTakeFrequency.TwiceYearly => CheckDate(last, () => last.AddMonths(6)),
                StockTakeFrequency.Yearly => CheckDate(last, () => last.AddYears(1)),
                _ => DateTime.MinValue,
            };
        }

        protected override void DoPropertyChanged(string name, object before, object after)
        {
            // Base handling runs first, then the branches rewrite NextStocktake. Setting
            // NextStocktake raises its own change, but that name matches neither branch, so the
            // recalculation does not repeat.
            base.DoPropertyChanged(name, before, after);
            // Names are compared ordinally against nameof. A null after is replaced with
            // DateTime.MinValue before unboxing, because unboxing null to DateTime would throw.
            // When the frequency changes instead, a null after becomes Never, which yields
            // DateTime.MinValue.
            if (string.Equals(name, nameof(this.LastStocktake)))
                this.NextStocktake = CalculateNextStockTake((DateTime)(after ?? DateTime.MinValue), this.StocktakeFrequency);
            else if (string.Equals(name, nameof(this.StocktakeFrequency)))
                this.NextStocktake = CalculateNextStockTake(this.LastStocktake, (StockTakeFrequency)(after ?? StockTakeFrequency.Never));
        }

        /// <summary>
        /// Fields are set directly rather than through the setters, so no change is raised and no
        /// recalculation runs. As a result NextStocktake starts at DateTime.MaxValue, not the
        /// DateTime.MinValue that CalculateNextStockTake returns for Never.
        /// </summary>
        public StockLocation()
        {
            _currentStocktake = DateTime.MinValue;
            _nextStocktake = DateTime.MaxValue;
            _lastStocktake = DateTime.MinValue;
        }

        /// <summary>
        /// Supplies the filter behind the Area property's LookupDefinition.
        /// </summary>
        private class StockAreaLookup: LookupDefinitionGenerator<StockArea, StockLocation>
        {
            public override Filter<StockArea> DefineFilter(StockLocation[] items)
            {
                // Editing three locations that share one warehouse gives one distinct ID, so only
                // that warehouse's active areas are offered. Locations from two warehouses, or no
                // items at all, give a length other than 1 and fall to the filter on ID
                // CoreUtils.FullGuid.
                var warehouses = items.Select(x => x.Warehouse.ID).Distinct().ToArray();
                if (warehouses.Length == 1)
                    return Filter<StockArea>.Where(x => x.Warehouse.ID).IsEqualTo(warehouses[0]).And(x => x.Active).IsEqualTo(true);
                else return Filter<StockArea>.Where(x => x.ID).IsEqualTo(CoreUtils.FullGuid);
            }

            /// <summary>
            /// Declares Warehouse.ID as the only StockLocation column that DefineFilter reads from
            /// the items.
            /// </summary>
            public override Columns<StockLocation> DefineFilterColumns() => Columns.None<StockLocation>()
                                                                                           .Add(x => x.Warehouse.ID);
        }

        /// <summary>
        /// Supplies the Stocktake property's picker and offers only batches whose Type is
        /// Stocktake.
        /// </summary>
        private class StocktakeLookup: LookupDefinitionGenerator<StockMovementBatch, StockLocation>
        {
            public override Filter<StockMovementBatch> DefineFilter(StockLocation[] items) => Filter<StockMovementBatch>.Where(x => x.Type).IsEqualTo(StockMovementBatchType.Stocktake);

            /// <summary>
            /// Employee.Name and TimeStamp are added to the default columns because FormatDisplay
            /// reads both from each row.
            /// </summary>
            public override Columns<StockMovementBatch> DefineColumns() => base.DefineColumns().Add(x => x.Employee.Name).Add(x => x.TimeStamp);

            /// <summary>
            /// Shows each batch as its timestamp in dd MMM yy form, then a dash, then the employee
            /// name.
            /// </summary>
            public override string FormatDisplay(CoreRow row) => $"{row.Get<StockMovementBatch, DateTime>(x => x.TimeStamp):dd MMM yy} - {row.Get<StockMovementBatch, string>(x => x.Employee.Name)}";
        }
    }
}
