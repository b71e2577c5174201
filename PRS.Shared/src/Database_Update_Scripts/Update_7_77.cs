/*
 * Fills in an empty Description on stored digital form instances by copying the description of the
 * form each one belongs to. Entity types are found by reflection as subclasses of the open generic
 * BaseEntityForm<,,>. For each type, the instances with an empty Description are loaded through
 * the ICoreDigitalFormInstance interface. Changes are saved in chunks of 100 per entity type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.Database;

namespace PRS.Shared.Database_Update_Scripts
{
    public class Update_7_77: DatabaseUpdateScript
    {
        public override VersionNumber Version
        {
            get
            {
                return new VersionNumber(7, 77);
            }
        }

        public override bool Update()
        {
            
            // IsSubclassOfRawGeneric matches any closed form of BaseEntityForm<,,>, so each form
            // instance type is found without listing the types by hand.
            var entities = CoreUtils.Entities.Where(x => x.IsSubclassOfRawGeneric(typeof(BaseEntityForm<,,>))).ToList();
            var n = 0;
            foreach (var entity in entities)
            {
                
                n++;
                Logger.Send(LogType.Information, "", $"Updating {entity.Name} Descriptions ({n}/{entities.Count})");

                var count = 0;
                var chunk = new List<Entity>();

                // The filter and columns are built against the interface for the runtime entity
                // type, so one query shape serves every type found above.
                var results = DbFactory.NewProvider(Logger.Main).Query(
                    entity,
                    Filter.Create<ICoreDigitalFormInstance>(
                        entity,
                        x => x.Description
                    ).IsEqualTo(""),
                    Columns.Create<ICoreDigitalFormInstance>(entity)
                        .Add<ICoreDigitalFormInstance>(x => x.ID)
                        .Add<ICoreDigitalFormInstance>(x => x.Description)
                        .Add<ICoreDigitalFormInstance>(x => x.Form.Description)
                )
                    .ToObjects(entity)
                    .Cast<BaseObject>()
                    .ToList();

                foreach (var result in results)
                {
                    // Both checks are needed: the interface gives access to Description and Form,
                    // while Save takes Entity objects.
                    if (result is ICoreDigitalFormInstance instance && instance is Entity ent)
                    {
                        instance.Description = instance.Form.Description;
                        chunk.Add(ent);
                    }
                    // This check runs after every result, so a chunk is saved as soon as it
                    // reaches 100. With 250 results, that means saves of 100 and 100, then 50
                    // after the loop.
                    if (chunk.Count >= 100)
                    {
                        count += 100;
                        Logger.Send(LogType.Information, "", $"- Updating {entity.Name}s ({count}/{results.Count})");
                        DbFactory.NewProvider(Logger.Main).Save(entity, chunk);
                        chunk.Clear();
                    }
                }

                // Saves the last partial chunk, so count ends equal to the number of instances
                // updated for this type.
                if (chunk.Any())
                {
                    count += chunk.Count;
                    Logger.Send(LogType.Information, "", $"- Updating {entity.Name}s ({count}/{results.Count})");
                    DbFactory.NewProvider(Logger.Main).Save(entity, chunk);
                    chunk.Clear();
                }
            }
            
            return true;
        }
    }
}
