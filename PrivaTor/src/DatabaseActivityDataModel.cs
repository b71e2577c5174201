/*
 * Exposes the dashboard's History buckets as one table; after loading, it passes each category's
 * bucket list from the shared view model into that table.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;
using PrivaTor;
using System.Collections.Generic;

namespace PrivaTor
{
  public class DatabaseActivityDataModel : DataModel
  {
    private DatabaseActivityDashboard.HistoryViewModel _history;

    public DatabaseActivityDataModel(DatabaseActivityDashboard.HistoryViewModel history)
    {
      _history = history;
      AddTable<DatabaseActivityDashboard.History>(null, null, null);
    }
    public override string Name => "Database Activity";

    protected override void AfterLoad(IEnumerable<string> requiredTables)
    {
      base.AfterLoad(requiredTables);

      foreach(string key in this._history.Categories.Keys)
      {
        // Each category needs a Summary entry, which the view model's Refresh creates.
        Load<DatabaseActivityDashboard.History>(_history.Summary[key], requiredTables);
      }        
    }
  }
}
