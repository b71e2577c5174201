using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Scripting;
using Selnoto.Classes;

namespace PRS.Shared
{
    
    public class Update_7_06 : DatabaseUpdateScript
    {
        public override VersionNumber Version => new VersionNumber(7, 6);

        /// The new Deletion class contains two fields: HeadTable, and Data.
        /// - HeadTable is the name of the "Head Item Type" of the deletion.
        /// - Data is a JSON dictionary with 4 entries: Cascades, SetNulls, Updates, and Deletions, which is then deserialized into a DeletionData object.
        /// This queries the Deletion table for all entries with an empty Data field and purges each of them. Anything that was cascaded or set to null
        /// along the way is recorded in a new Deletion entry in the new format.
        public override bool Update()
        {
            // Query the Deletion table for any entries that haven't yet been updated to the new format.
            var deletions = DbFactory.NewProvider(Logger.Main).Query<Deletion>(FilterBuilder.IsEqualTo<Deletion, string>(Filter<Deletion>.Where(x => x.Data), ""), null, null, null);

            Logger.Send(LogType.Information, "", "Updating Deletions");
            foreach (Deletion deletion in deletions.ToObjects<Deletion>())
            {
                Purge(deletion);
            }
            Logger.Send(LogType.Information, "", "Finished updating Deletions");
            
            return true;
        }
        
        /// The deletions dictionary references all of the entities that can link to a type.
        /// So, eg Deletions[typeof(Person)] = List(CrewMember.Person.ID, Contact.Person.ID...) etc
        private static Dictionary<Type, List<Tuple<Type, string>>> _cascades = new();
        /// <summary>
        /// Both caches are keyed by the head type and filled together by LoadDeletions. A type that
        /// has no entity link class gets no entry in either cache.
        /// </summary>
        private static Dictionary<Type, List<Tuple<Type, List<string>>>> _setNulls = new();

        /// <summary>
        /// DeleteEntity and SetNullEntity are bound through reflection because the table types are
        /// only known at runtime. Single throws if the generic overload is renamed or duplicated.
        /// </summary>
        private static MethodInfo _deleteEntitiesMethod = typeof(Update_7_06)
            .GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
            .Single(x => x.Name == "DeleteEntity" && x.IsGenericMethod);

        private static MethodInfo _setNullEntityMethod = typeof(Update_7_06)
            .GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
            .Single(x => x.Name == "SetNullEntity" && x.IsGenericMethod);

        private static void LoadDeletions(Type type)
        {
            // Already been done...
            if (_cascades.ContainsKey(type))
            {
                return;
            }

            // Find the entity link for this type
            var linkclass = CoreUtils.TypeList(new [] { type.Assembly }, x => typeof(IEntityLink).GetTypeInfo().IsAssignableFrom(x) && CoreUtils.GetInheritedGenericTypeArguments(x).FirstOrDefault() == type)
                .FirstOrDefault();

            if (linkclass == null)
            {
                // If there's no entity link, doesn't point to anything.
                return;
            }
            
            // Create Cascades, SetNulls lists
            List<Tuple<Type, string>> cascades = new();
            List<Tuple<Type, List<string>>> setNulls = new();

            // foreach Table in the database
            foreach (var table in DbFactory.ProviderFactory.Types.Where(x => x.IsSubclassOf(typeof(Entity)) && x.GetCustomAttribute<AutoEntity>() == null))
            {
                // Find all the entity links that point to the current type
                List<string>? setNullList = new();
                bool addCascade = false;
                // If any link from a table to this type cascades, the whole row is deleted, so
                // that table is listed only as a cascade and its other links are dropped from the
                // set-null list. Links before the cascading one are discarded as well.
                foreach (var link in CoreUtils.PropertyList(table, x => x.PropertyType == linkclass).Values)
                {
                    string linkstr = $"{link.Name}.ID";
                    var attr = link.GetCustomAttributes(typeof(EntityRelationshipAttribute), true).FirstOrDefault();
                    if (attr is EntityRelationshipAttribute relationship)
                    {
                        // A cascading relationship deletes the whole linking row
                        if (relationship.Action == DeleteAction.Cascade)
                        {
                            cascades.Add(new Tuple<Type, string>(table, linkstr));
                            addCascade = true;
                            // Setting the list to null stops any further set-null entries and
                            // skips the Any check below, because addCascade is already true.
                            setNullList = null;
                            break;
                        }
                    }
                    setNullList?.Add(linkstr);
                }

                // A table takes part in set-null only if it has at least one link and none of its
                // links cascade.
                if (!addCascade && setNullList.Any())
                {
                    setNulls.Add(new Tuple<Type, List<string>>(table, setNullList));
                }
            }

            _cascades[type] = cascades;
            _setNulls[type] = setNulls;
        }

        //these methods don't really need to be wrapped like this, but eh.
        private static bool GetCascades(Type type, [NotNullWhen(true)] out List<Tuple<Type,string>>? cascades)
        {
            LoadDeletions(type);
            // A false result means the type has no entity link class, so nothing can reference it.
            return _cascades.TryGetValue(type, out cascades);
        }
        private static bool GetSetNulls(Type type, [NotNullWhen(true)] out List<Tuple<Type,List<string>>>? setNulls)
        {
            LoadDeletions(type);
            return _setNulls.TryGetValue(type, out setNulls);
        }

        private static void DeleteEntity<T>(Deletion deletion, Guid parentID, string parentField, DeletionData deletionData) where T: Entity, new()
        {
            var columns = DeletionData.DeletionColumns<T>();
            // Rows that were already soft-deleted under this deletion are combined with rows that
            // are still live. Each one is recorded and then cascaded further by its own ID. The
            // recursion has no cycle guard, so it depends on the cascade graph being acyclic.
            var deletedData = DbFactory.NewProvider(Logger.Main).QueryDeleted(deletion,
                new Filter<T>(parentField).IsEqualTo(parentID), columns);
            var data = DbFactory.NewProvider(Logger.Main).Query(
                new Filter<T>(parentField).IsEqualTo(parentID), columns);
            foreach (var row in deletedData.Rows.Concat(data.Rows))
            {
                deletionData.DeleteEntity<T>(row);
                CascadeDelete(typeof(T), deletion, row.Get<T, Guid>(x => x.ID, true), deletionData);
            }
        }
        
        private static void DeleteEntity(Type T, Deletion deletion, Guid parentID, string parentField, DeletionData deletionData)
            => _deleteEntitiesMethod.MakeGenericMethod(new[] { T }).Invoke(null, new object[] { deletion, parentID, parentField, deletionData });
        
        private static void SetNullEntity<T>(List<string> properties, Guid parentID, DeletionData deletionData) where T : Entity, new()
        {
            foreach (var prop in properties)
            {
                // Each link property is queried on its own, so a row that references the parent
                // through two links is recorded once for each property.
                var data = DbFactory.NewProvider(Logger.Main)
                    .Query(new Filter<T>(prop).IsEqualTo(parentID), Columns.None<T>().Add(x => x.ID), null);
                foreach (var row in data.Rows)
                {
                    deletionData.SetNullEntity<T>(row.Get<T, Guid>(x => x.ID, true), prop, parentID);
                }
            }
        }
        
        private static void SetNullEntity(Type T, List<string> properties, Guid parentID, DeletionData deletionData)
            => _setNullEntityMethod.MakeGenericMethod(new[] { T }).Invoke(null, new object[] { properties, parentID, deletionData });

        private static void CascadeDelete(Type type, Deletion deletion, Guid parentID, DeletionData deletionData)
        {
            if (GetCascades(type, out var tables))
            {
                foreach (var (table, property) in tables)
                {
                    // Call DeleteEntities<table>(deletion, parentID, property, deletionData)
                    DeleteEntity(table, deletion, parentID, property, deletionData);
                }
            }

            if (GetSetNulls(type, out var setnulls))
            {
                foreach (var (table, property) in setnulls)
                {
                    // Call SetNullEntities<table>(parentID, deletionData)
                    SetNullEntity(table, property, parentID, deletionData);
                }
            }
        }

        /// Actually purges all deletions of a particular entity type.
        private static void PurgeEntityType<T>(Deletion deletion) where T : Entity, new()
        {
            // Only the head rows held by this deletion are loaded. Their cascades and set-nulls
            // are collected into one DeletionData before anything is purged.
            var results = DbFactory.NewProvider(Logger.Main).QueryDeleted<T>(deletion, null, DeletionData.DeletionColumns<T>());
            var data = results.ToObjects<T>().ToList();

            DeletionData deletionData = new DeletionData();
            foreach (var obj in data)
            {
                deletionData.DeleteEntity<T>(obj);
                CascadeDelete(typeof(T), deletion, obj.ID, deletionData);
            }
            
            // Create a new deletion entry for anything that wasn't directly deleted
            if (deletionData.Cascades.Count > 0 || deletionData.SetNulls.Count > 0)
            {
                var type = typeof(T).Name;
                var newDeletion = new Deletion
                {
                    DeletionDate = DateTime.Now,
                    HeadTable = type,
                    Description = $"Deleted {data.Count} entries",
                    DeletedBy = deletion.DeletedBy,
                    Data = Serialization.Serialize(deletionData)
                };
                DbFactory.NewProvider(Logger.Main).Save(newDeletion);
            }
            
            // The head rows are purged only after the new record has been saved.
            DbFactory.NewProvider(Logger.Main).Purge(data);
        }

        public static void Purge(Deletion deletion)
        {
            // A deletion with no ID or an unknown HeadTable is logged and kept, not purged, so it
            // is still matched by the empty Data filter on a later run.
            if (deletion.ID == Guid.Empty)
            {
                Logger.Send(LogType.Error, "", "Empty Deletion ID");
                return;
            }
            var type = CoreUtils.Entities.FirstOrDefault(x => x.Name == deletion.HeadTable);
            if (type == null)
            {
                Logger.Send(LogType.Error, "", $"Entity {deletion.HeadTable} does not exist");
                return;
            }

            // ReSharper disable once PossibleNullReferenceException
            typeof(Update_7_06).GetMethod("PurgeEntityType", BindingFlags.Static | BindingFlags.NonPublic)
                .MakeGenericMethod(new[] { type })
                .Invoke(null, new object[] { deletion });

            // The old-format record is removed last, after its entities have been handled.
            DbFactory.NewProvider(Logger.Main).Purge<Deletion>(deletion);
        }
    }
}
