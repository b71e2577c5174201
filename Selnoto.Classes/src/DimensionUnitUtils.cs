/*
 * Recalculates the stored Value and UnitSize of saved dimensions records that refer to any of the
 * given units. UpdateExpressions first finds the Dimensions subclasses tied to unit type T. It
 * then scans the schema of every remotable, non-auto entity for properties of those types whose
 * unit link is a TLink. Finally it pages through the matching rows of each entity type,
 * reevaluating them and saving the rows that changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace Selnoto.Classes;

public static class DimensionUnitUtils
{
    private const int DEFAULT_PAGE_SIZE = 1000;

    /// <summary>
    /// Returns, per entity type with a matching property, how many rows were changed and saved;
    /// progress gets a heading per type plus roughly one percentage message per hundredth of the
    /// rows.
    /// </summary>
    public static Dictionary<Type, int> UpdateExpressions<T, TLink>(T[] items, IProgress<string> progress)
        where T : DimensionUnit, new()
        where TLink : DimensionUnitLink<T>
    {
        var types = new List<(Type container, Type dim)>();
        foreach(var type in CoreUtils.Entities)
        {
            // Keeps only subclasses of Dimensions<,> whose second type argument is T, recording
            // each such subclass as a container type.
            var dim = CoreUtils.GetSuperclassDefinition(type, typeof(Dimensions<,>));
            if(dim != null)
            {
                if (dim.GenericTypeArguments[1] != typeof(T))
                    continue;
                
                types.Add((type, dim.GenericTypeArguments[0]));
            }
        }

        var dimProperties = new Dictionary<Type, List<IProperty>>();

        foreach (var entityType in CoreUtils.Entities)
        {
            if (entityType.IsSubclassOf(typeof(Entity))
                && !CoreUtils.HasAttribute<AutoEntity>(entityType)
                && CoreUtils.HasInterface<IRemotable>(entityType))
            {
                foreach(var property in DatabaseSchema.Properties(entityType))
                {
                    // Only properties at least two levels deep qualify: for a path like
                    // Dims.Unit.ID the parent is the link Dims.Unit and the grandparent is the
                    // dimensions property Dims.
                    if (property.Parent?.Parent == null)
                        continue;
                    
                    // Skips calculated columns, links under a parent entity link, parents not
                    // assignable to TLink, anything other than the link's ID, and grandparents
                    // whose type is not a container found above.
                    if (
                        property.IsCalculated || property.Parent.HasParentEntityLink() || !typeof(TLink).IsAssignableFrom(property.Parent.PropertyType) ||
                        !property.Name.EndsWith("." + nameof(Entity.ID)) || types.FirstOrDefault(x => property.Parent.Parent.PropertyType == x.container).container == null)
                        continue;
                    
                    dimProperties.GetValueOrAdd(entityType).Add(property.Parent.Parent);
                }
            }
        }

        var updated = new Dictionary<Type, int>();
        var ids = items.ToArray(x => x.ID);
        foreach (var (type, properties) in dimProperties)
        {
            // Required columns plus, per dimensions property, the unit id, the five measurements,
            // UnitSize and Value, so each loaded object has every input Calculate reads.
            var columns = Columns.Create(type, ColumnTypeFlags.Required);
            foreach (var property in properties )
            {
                columns.Add($"{property.Name}.{Dimensions.unitid.Property}");
                columns.Add($"{property.Name}.{Dimensions.quantity.Property}");
                columns.Add($"{property.Name}.{Dimensions.length.Property}");
                columns.Add($"{property.Name}.{Dimensions.width.Property}");
                columns.Add($"{property.Name}.{Dimensions.height.Property}");
                columns.Add($"{property.Name}.{Dimensions.weight.Property}");
                columns.Add($"{property.Name}.{Dimensions.unitSize.Property}");
                columns.Add($"{property.Name}.{Dimensions.value.Property}");
            }

            IFilter? filter = null;
            // A row matches when any of its dimensions properties points at one of the given
            // units, hence one In filter per property joined with OR.
            foreach (var property in properties)
            {
                var nf = Filter.Create(type, $"{property.Name}.{Dimensions.unitid.Property}", Operator.In, ids);
                filter = filter == null ? nf : filter.Or(nf);
            }

            if (filter != null)
            {
                progress.Report($"Updating {CoreUtils.Neatify(CoreUtils.GetCaption(type, true))}");
                // The total comes from an ID-only query, and p is one hundredth of it with a
                // minimum of 1: 250 rows gives p of 2, while 50 rows gives p of 1, so a message
                // goes out about once per percent.
                var total = Client.Create(type).Query(filter, Columns.None(type).Add("ID"), null, null).Rows.Count;
                var done = 0;
                var dimDone = 0;
                var lastPage = false;
                var p = total / 100;
                if (p < 1)
                    p = 1;
                
                var range = CoreRange.Database(DEFAULT_PAGE_SIZE);
                // Reads pages of DEFAULT_PAGE_SIZE rows until done reaches the total, a page is
                // empty, or a page is short. Calculate changes only Value and UnitSize, never the
                // unit id, so saved rows stay inside the filter and the paging offset keeps its
                // place.
                while (done < total && !lastPage)
                {
                    var rows = Client.Create(type).Query(filter, columns, null, range).Rows;
                    if (rows.Count == 0)
                        break;
                    
                    if (rows.Count < DEFAULT_PAGE_SIZE)
                        lastPage = true;
                    
                    range.Next();
                    
                    var changed = new List<Entity>(rows.Count);
                    for (var r = 0; r < rows.Count; r++)
                    {
                        if (done % p == 0)
                            progress.Report($"Updating {CoreUtils.Neatify(CoreUtils.GetCaption(type, true))}: {(double)done / total * 100.0:F0}%");

                        var row = (rows[r].ToObject(type) as Entity);

                        foreach (var property in properties)
                        {
                            // Each property is recalculated only if its own unit id is a Guid,
                            // using the current Formula and Format of the matching unit in items
                            // rather than the copies held in the link.
                            if (CoreUtils.GetPropertyValue(row, $"{property.Name}.{Dimensions.unitid.Property}") is Guid id)
                            {
                                var unit = items.First(x => x.ID == id);
                                var dim = property.Getter()?.Invoke(row) as IDimensions;
                                dim.Calculate(dim.Quantity, dim.Length, dim.Width, dim.Height, dim.Weight, unit.Formula, unit.Format);
                            }
                        }
                        // Only rows the recalculation actually altered are saved and counted in
                        // dimDone; done counts every row read, for progress and the loop bound.
                        if(row.IsChanged())
                        {
                            changed.Add(row);
                            dimDone++;
                        }

                        done++;
                    }
                    Client.Create(type).Save(changed, "Updated Value and UnitSize to match dimension unit.");
                }

                updated[type] = dimDone;
            }
        }

        return updated;
    }
}
