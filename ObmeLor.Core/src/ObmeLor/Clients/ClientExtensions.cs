/*
 * Fills columns that reach through entity links on a set of already loaded objects, with one
 * batched server request. The first loop groups the requested columns by the link they pass
 * through, and collects the items that lack a value and have a non-empty link ID. The second loop
 * builds one ID-filtered query per link. After Client.QueryMultiple returns, the results are
 * matched back by ID and written only into columns not yet loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Core;

namespace ObmeLor.Clients;

public static class ClientExtensions
{
    public static void LoadForeignProperties<T>(this IEnumerable<T> items, Columns<T> columns) where T : BaseObject, new()
    {
        // Keyed by the link's ID property; each value holds the linked entity type, the (foreign
        // column, local property) pairs to fetch and the items needing them.
        var objectQueryDefs = new Dictionary<IProperty, Tuple<Type, List<Tuple<string, IProperty>>, HashSet<T>>>();

        foreach (var column in columns)
        {
            var property = DatabaseSchema.Property(typeof(T), column.Property);
            if (property == null)
                continue;
            
            // Columns that pass through no entity link hold plain data and are skipped.
            var typeProp = property.GetOuterParent(x => x.IsEntityLink);
            if (typeProp == null)
                continue;

            // For column "Customer.Name" through link "Customer" (length 8), slicing from index 9
            // yields "Name".
            var foreignColumn = column.Property[(typeProp.Name.Length+1)..];

            // The linked ID is already held on the item itself, so it needs no query.
            if (foreignColumn.Equals("ID"))
                continue;

            var idProperty = DatabaseSchema.Property(typeof(T), $"{typeProp.Name}.ID");

            var foreignType = typeProp.PropertyType.GetInterfaceDefinition(typeof(IEntityLink<>))
                .GenericTypeArguments[0];

            // Several columns through the same link share one entry and thus one query.
            if (!objectQueryDefs.TryGetValue(idProperty, out var queryDef))
            {
                queryDef = new Tuple<Type, List<Tuple<string, IProperty>>, HashSet<T>>(foreignType, new List<Tuple<string, IProperty>>(), new HashSet<T>());
                objectQueryDefs.Add(idProperty, queryDef);
            }

            var second = false;
            foreach (var item in items)
            {
                // Items with an empty link point at nothing and are never queried.
                if (!item.LoadedColumns.Contains(column.Property) &&
                    (Guid)idProperty.Getter()(item) != Guid.Empty)
                {
                    second = true;
                    queryDef.Item3.Add(item);
                }
            }

            // A column joins the query only if some item still lacks it.
            if (second)
            {
                queryDef.Item2.Add(new Tuple<string, IProperty>(foreignColumn, property));
            }
        }

        var objectLinkQueryDefs = new List<IKeyedQueryDef>();

        foreach (var (key, value) in objectQueryDefs)
        {
            var keyProperty = key;
            var (foreignType, columnDefs, queryItems) = value;

            //We don't load data for objects whose data has already been loaded
            if (columnDefs.Count == 0)
                continue;
            
            var keys = queryItems
                .Select(key.Getter())
                .Cast<Guid>()
                .ToArray();
            
            // The query is named after the ID property so its table can be found again below, and
            // ID is always fetched to key the rows.
            objectLinkQueryDefs.Add(new KeyedQueryDef(keyProperty.Name, foreignType, Filter.Create<Entity>(foreignType, x => x.ID).InList(keys), Columns.None(foreignType).Add(columnDefs.Select(x => x.Item1)).Add<Entity>(x => x.ID), null, null));
        }
        
        var objectData = Client.QueryMultiple(objectLinkQueryDefs);

        foreach (var (key, (foreignType, columnDefs, queryItems)) in objectQueryDefs)
        {
            var objectProperty = key;
            // Links whose every column was already loaded issued no query and yield null here.
            var objectData2 = objectData.GetOrDefault(objectProperty.Name);
            if (objectData2 is not null)
            {
                var keyCol = objectData2.GetColumnIndex<Entity, Guid>(x => x.ID);
                var linkDefs = objectData2.Rows.ToDictionary(x => x.Get<Guid>(keyCol));
                foreach (var queryItem in queryItems)
                {
                    var k = (Guid)objectProperty.Getter()(queryItem);
                    // Items whose linked row was not returned keep their current values.
                    if (linkDefs.TryGetValue(k, out var linkRow))
                    {
                        foreach (var (columnName, columnProperty) in columnDefs)
                        {
                            //Only load the value if it hasn't been loaded already
                            //This way we don't override any calculated fields that might be in the export
                            //Specifically, live calculated fields
                            if (!queryItem.LoadedColumns.Contains(columnProperty.Name))
                            {
                                columnProperty.Setter()(queryItem, linkRow[columnName]);
                                // Marking the column loaded makes later calls skip it for this
                                // item.
                                queryItem.LoadedColumns.Add(columnProperty.Name);
                            }
                        }
                    }
                }
            }
        }
    }
}
