/*
 * A data model named "Factory Productivity" that keeps the history view model passed to it and
 * registers a ManufacturingHistory table.
 */
using Selnoto.Classes;

namespace PrivaTor
{
    using ObmeLor.Clients;
    using ObmeLor.Core;
    using ObmeLor.DynamicGrid;

    
    class FactoryProductivityDataModel : DataModel
    {
        private FactoryProductivityDashboard.HistoryViewModel history;

        public FactoryProductivityDataModel(FactoryProductivityDashboard.HistoryViewModel history)
        {
            this.history = history;
            // The table is registered with all three arguments left null.
            AddTable<ManufacturingHistory>(null, null, null);
        }

        public override string Name
        {
            get { return "Factory Productivity"; }
        }
    }
}
