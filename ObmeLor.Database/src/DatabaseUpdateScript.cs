/*
 * Base for versioned update scripts: each subclass names the version it migrates to and performs
 * its change in Update, reporting failure by returning false. Convert helps scripts copy data from
 * an old column to a new property for entities matching a filter, saving only changed entities in
 * batches of 100.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace ObmeLor.Database;

public abstract class DatabaseUpdateScript
{

    protected DatabaseUpdateScript()
    {
        
    }

    public abstract VersionNumber Version { get; }

    public abstract bool Update();

    /// <summary>
    /// Pairs an old column name with the expression for the property that should receive its value.
    /// </summary>
    protected struct Map<T>
    {
        public string Old;
        public Expression<Func<T, object>> New;

        public Map(string oldcolumn, Expression<Func<T, object>> newcolumn)
        {
            this.Old = oldcolumn;
            this.New = newcolumn;
        }
    }

    protected void Convert<T>(Filter<T> filter, params Map<T>[] maps) where T : Entity, IPersistent, IRemotable, new()
    {
        Logger.Send(LogType.Information, "", $"Converting {CoreUtils.EntityName(typeof(T)).Split('.').Last()}...");
        var list = new List<T>();
        var colbuilder = Columns.None<T>().Add(x => x.ID);
        foreach (var map in maps)
        {
            colbuilder.Add(map.Old);
            colbuilder.Add(map.New);
        }
        var data = DbFactory.NewProvider(Logger.Main).Query<T>(filter, colbuilder);
        var i = 0;
        foreach (var row in data.Rows)
        {
            var obj = row.ToObject<T>();
            foreach (var map in maps)
            {
                CoreUtils.SetPropertyValue(obj, CoreUtils.GetFullPropertyName(map.New, "."),
                    CoreUtils.GetPropertyValue(obj, map.Old));
            }

            // Entities whose value did not change are skipped, so the progress count covers saved
            // entities only.
            if (obj.IsChanged())
            {
                list.Add(obj);
            }

            // Example: with 250 changed rows, batches of 100 are saved at 100 and 200, and the
            // last 50 after the loop.
            if (list.Count == 100)
            {
                i += list.Count;
                Logger.Send(LogType.Information, "", $"Converting {CoreUtils.EntityName(typeof(T)).Split('.').Last()} Times ({i}/{data.Rows.Count}");
                DbFactory.NewProvider(Logger.Main).Save(list);
                list.Clear();
            }
        }

        if (list.Count > 0)
        {
            i += list.Count;
            Logger.Send(LogType.Information, "", $"Converting {CoreUtils.EntityName(typeof(T)).Split('.').Last()} Times ({i}/{data.Rows.Count})");
            DbFactory.NewProvider(Logger.Main).Save(list);
            list.Clear();
        }
    }
}
