/*
 * Wraps one parent entity and one form instance linked to it, loads both in one batched
 * MultiQuery, and saves them in two MultiSave batches. Load builds queries only for IDs that are
 * not Guid.Empty and lets subclasses add more queries through AddQueries. It then copies the first
 * returned row of each type into Entity and Instance and calls ParseQueries. Update syncs the
 * instance description, raises BeforeModelSaved, saves the entity batch, points Instance.Parent at
 * the entity ID, saves the instance batch and raises OnModelSaved. AddPrimaryUpdates and
 * AddSecondaryUpdates let subclasses join each batch. The static DigitalFormDataModel class runs
 * the same save sequence without hooks or events and holds the expression evaluator that both use.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace ObmeLor.Core
{
    public class DigitalFormDataModel<TEntity, TEntityLink, TInstance> : IDigitalFormDataModel
        where TEntity : Entity, IRemotable, IPersistent, new()
        where TEntityLink : EntityLink<TEntity>
        where TInstance : Entity, IRemotable, IPersistent, IDigitalFormInstance<TEntityLink>, new()
    {

        #region Public methods

        /// <summary>
        /// Raised at the end of DoUpdate after both batches are saved; when Update is given a
        /// callback, it is raised on the thread-pool task started there.
        /// </summary>
        public event DigitalFormUpdateHandler OnModelSaved;
        /// <summary>
        /// Raised after the description is synced and before anything is saved, so handlers can
        /// still change Entity or Instance and have those changes saved.
        /// </summary>
        public event DigitalFormBeforeUpdateHandler BeforeModelSaved;
        
        /// <summary>
        /// True when only IDs are known and Load must fetch the records; false when the caller
        /// supplies the objects, in which case Load only invokes its callback.
        /// </summary>
        private readonly bool bRequiresLoad = true;
        /// <summary>Create the Model form exsiting entity and instance</summary>
        public DigitalFormDataModel(Guid entityid, Guid instanceid, DigitalFormVariable[] variables)
        {
            // Builds placeholder objects that carry only the IDs, and CommitChanges runs right
            // after each ID is assigned; Load replaces each placeholder with the first queried row
            // when one is returned.
            Entity = new TEntity { ID = entityid };
            Entity.CommitChanges();
                Instance = new TInstance { ID = instanceid };
            Instance.CommitChanges();
            Variables = variables;
            // Repeats the field's initial value; only the other constructor sets it to false.
            bRequiresLoad = true;
        }
        public DigitalFormDataModel(TEntity entity, TInstance instance, DigitalFormVariable[] variables)
        {
            Entity = entity;
            Instance = instance;
            Variables = variables;
            bRequiresLoad = false;
        }


        /// <summary>
        /// Hook called at the end of DoAddQueries, after the entity and instance queries are
        /// registered; overrides add further QueryDefs to the same batch.
        /// </summary>
        public virtual void AddQueries(MultiQuery client)
        {
        }

        /// <summary>
        /// Hook called from DoParseQueries after Entity and Instance have been replaced from the
        /// results.
        /// </summary>
        public virtual void ParseQueries(MultiQuery client)
        {
        }

        /// <summary>
        /// Items added here go into the first MultiSave together with the entity, before
        /// Instance.Parent.ID is updated.
        /// </summary>
        protected virtual void AddPrimaryUpdates(MultiSave client)
        {
            
        }
        
        /// <summary>
        /// Items added here go into the second MultiSave, which runs after the entity batch is
        /// saved and Instance.Parent.ID has been set from Entity.ID.
        /// </summary>
        protected virtual void AddSecondaryUpdates(MultiSave client)
        {
            
        }

        /// <summary>Duplicate an Instance Record by clearing the ID and copying over other values</summary>
        public void DuplicateInstance()
        {
            // Only the form ID and the parent entity ID carry over; every other field of the new
            // instance is whatever TInstance's constructor gives it. The nested initializers set
            // ID on the Parent and Form objects that the constructor created rather than replacing
            // those objects.
            var oldFile = Instance.Form.ID;
            Instance = new TInstance
            {
                Parent = { ID = Entity.ID },
                Form = {ID = oldFile}
            };
        }

        #endregion

        #region IDigitalFormDataModel implementation - Non-generic version

        public Object GetEntityValue(string name)
        {
            try
            {
                // Any exception, such as one from a property name the entity lacks, is swallowed
                // and yields null, so a null result does not distinguish a missing property from a
                // null value.
                return CoreUtils.GetPropertyValue(Entity, name);
            }
            catch
            {
                return null;
            }
        }

        public void SetEntityValue(string name, object value)
        {
            try
            {
                // Failures are logged as errors and not rethrown, so callers get no sign that the
                // value was not set.
                CoreUtils.SetPropertyValue(Entity, name, value);
            }
            catch (Exception ex)
            {
                Logger.Send(LogType.Error, "", $"*** Unknown Error: {ex.Message}\n{ex.StackTrace}");
            }
        }

        IDigitalFormInstance IDigitalFormDataModel.Instance
        {
            get => Instance;
            // The direct cast throws InvalidCastException when given an instance of another type.
            set => Instance = (TInstance)value;
        }
        
        #endregion
        
        // Member variables
        public Entity Entity { get; set; }
        /// <summary>
        /// Typed as TInstance so that DoUpdate can register it under typeof(TInstance) and
        /// DuplicateInstance can construct a new one.
        /// </summary>
        public TInstance Instance { get; set; }
        
        public DigitalFormVariable[] Variables { get; set; }
        
        /// <summary>Load the form instance and respective Entity</summary>
        /// <param name="callback"></param>
        public void Load(Action<IDigitalFormDataModel> callback = null)
        {
            // Models built from existing objects skip querying entirely; the callback, if any,
            // runs before Load returns.
            if (!bRequiresLoad)
            {
                if (callback is not null)
                    callback.Invoke(this);
                return;
            }
            
            MultiQuery client = new MultiQuery();
            DoAddQueries(client);
            
            // Completion handed to client.Query; it parses the results first, so the callback sees
            // the loaded Entity and Instance.
            void DoQuery()
            {
                DoParseQueries(client);
                if (callback is not null) callback.Invoke(this);
            }
            if (callback is null)
            {
                // With no IDs set and no extra queries, Count is 0 and nothing is queried, so the
                // placeholder objects stay as they are.
                if(client.Count > 0) 
                {
                    client.Query();
                    DoParseQueries(client);
                }
            }
            else
            {
	            // With a callback, the callback runs once either way: through DoQuery after the
	            // query completes, or directly when there is nothing to query.
	            if(client.Count > 0)
                    client.Query(_ => DoQuery());
                else
                    callback.Invoke(this);
            }
        }

        /// <summary>Update the model to produce new or updated records</summary>
        /// <param name="callback"></param>
        public void Update(Action<IDigitalFormDataModel> callback = null)
        {
            // Without a callback the save runs on the calling thread and returns only after both
            // batches are saved.
            if (callback is null)
            {
                DoUpdate();
            }
            else
            {
                // With a callback, the save and the callback run on a thread-pool task and Update
                // returns at once; an exception from DoUpdate ends the task before the callback
                // runs and does not reach the caller.
                Task.Run(() =>
                {
                    DoUpdate();
                    callback.Invoke(this);
                });
            }
        }

        private void DoUpdate()
        {
            // Sync Description with Expression
            var description = DigitalFormDataModel.EvaluateExpression(
                Instance.Form.DescriptionExpression, Instance, Entity);
            // A blank or null evaluation, including one from an empty DescriptionExpression, falls
            // back to the form's plain Description.
            Instance.Description = !string.IsNullOrWhiteSpace(description) ? description : Instance.Form.Description;
            
            // Invoke event
            if (BeforeModelSaved is not null)
            {
                BeforeModelSaved.Invoke(this);
            }
            
            // Save Entity and Instance 
            string entityHistory = "";
            string instanceHistory = "";
            
            var entitySave = new MultiSave();
            // IsChanged is checked first, so a new entity with edits is saved with the Updated
            // history text, and only an unchanged new entity gets the Created text. When neither
            // applies the entity is not added and the history stays empty.
            if (Entity.IsChanged())
            {
                entitySave.Add(typeof(TEntity), Entity);
                entityHistory = "Updated from App - Digital Forms Module";
            }
            else if (Entity.ID == Guid.Empty)
            {
                entitySave.Add(typeof(TEntity), Entity);
                entityHistory = "Created from App - Digital Forms Module";
            }
            
            // Runs even when the entity itself was not added, so subclass records can still be
            // saved in this batch.
            AddPrimaryUpdates(entitySave);
            
            entitySave.Save(history: entityHistory);

            // The Instance may have a new Entity ID, since its been added, so get it from the result of the entity save
            Instance.Parent.ID = Entity.ID;
            
            var instanceSave = new MultiSave();
            // The same rule as for the entity applies: changed wins over new, and an unchanged
            // instance that already has an ID is not saved again.
            if (Instance.IsChanged())
            {
                instanceSave.Add(typeof(TInstance), Instance);
                instanceHistory = "Updated from App - Digital Forms Module";
            }
            else if (Instance.ID == Guid.Empty)
            {
                instanceSave.Add(typeof(TInstance), Instance);
                instanceHistory = "Created from App - Digital Forms Module";
            }
            
            AddSecondaryUpdates(instanceSave);
            
            instanceSave.Save(history: instanceHistory);
            
            if (OnModelSaved is not null)
            {
                OnModelSaved(this);
            }
        }
               
        
        private void DoAddQueries(MultiQuery client)
        {
            // The entity is queried only for a known ID, with columns from DFUtils.EntityColumns
            // applied to Variables.
            if (Entity.ID != Guid.Empty)
            {
                client.Add(
                    new QueryDef<TEntity>(
                        FilterBuilder.IsEqualTo(Filter<TEntity>.Where(x => x.ID), Entity.ID),
                        DFUtils.EntityColumns<TInstance, TEntity, TEntityLink>(Variables)),
                    typeof(TEntity));
            }

            if (Instance.ID != Guid.Empty)
            {
                // The fixed column list includes the form description fields that DoUpdate reads
                // when it evaluates the description.
                client.Add(
                    new QueryDef<TInstance>(
                        FilterBuilder.IsEqualTo(Filter<TInstance>.Where<Guid>(x => x.ID),
                            Instance.ID),
                        Columns.None<TInstance>()
                               .Add(x => x.ID, 
                                    x => x.Number,
                                    x => x.FormData,
                                    x => x.Form.ID,
                                    x => x.Form.Description,
                                    x => x.Form.DescriptionExpression,
                                    x => x.FormCompleted,
                                    x => x.FormCompletedBy.ID,
                                    x => x.Created,
                                    x => x.FormOpen,
                                    x => x.BlobData)
                    ),
                    typeof(TInstance)
                );
            }

            AddQueries(client);
        }

        private void DoParseQueries(MultiQuery client)
        {
            if (client.Contains(typeof(TEntity)))
            {
                var tEntityTable = client.Get(typeof(TEntity));
                if (tEntityTable.Rows.Any())
                {
                    // Only the first row is used; when none comes back, the placeholder holding
                    // only the ID stays in place.
                    Entity = tEntityTable.Rows.First().ToObject<TEntity>();
                }
            }
            if (client.Contains(typeof(TInstance)))
            {
                var tInstanceTable = client.Get(typeof(TInstance));
                if (tInstanceTable.Rows.Any())
                {
                    // The same first-row rule applies to the instance.
                    Instance = tInstanceTable.Rows.First().ToObject<TInstance>();
                }
            }
            
            ParseQueries(client);
        }

    }

    public static class DigitalFormDataModel
    {
        public static string EvaluateExpression(string expression, IDigitalFormInstance instance, Entity entity)
        {
            
            // A blank expression returns null, which both Update paths turn into the form's
            // Description.
            if (string.IsNullOrWhiteSpace(expression))
                return null;

            var variables = new System.Collections.Generic.Dictionary<string, object>();
            // Form data values get the prefix "Data.", so a field keyed Total is read as
            // Data.Total.
            var data = DigitalForm.DeserializeFormData(instance);
            if (data is not null)
            {
                foreach (var kvp in data.Items())
                {
                    variables["Data." + kvp.Key] = kvp.Value;   
                }
            }

            // Instance properties are exposed under "Form.", and those whose names start with
            // "Parent." are left out.
            foreach (var property in DatabaseSchema.Properties(instance.GetType()).Where(x => !x.Name.StartsWith("Parent.")))
            {
                variables["Form." + property.Name] = property.Getter().Invoke(instance);   
            }
            foreach (var property in DatabaseSchema.Properties(entity.GetType()))
            {
                // The prefix is the runtime type name, so for an entity of a type named Site the
                // property Code becomes Site.Code. Later writes overwrite earlier keys, so an
                // entity type named Form would replace instance values that share a property name.
                variables[entity.GetType().Name + "." + property.Name] = property.Getter().Invoke(entity);
            }
            
            var expr = new CoreExpression(expression);
            
            // A null result gives null; any other result is converted with ToString.
            return expr.Evaluate(variables)?.ToString();
        }

        /// <summary>
        /// Runs the same two-step save as DoUpdate but with no subclass hooks or events, and calls
        /// DFUtils.OnSave after both saves.
        /// </summary>
        public static void Update(IDigitalFormInstance instance, Entity entity)
        {
            // Sync Description with Expression
            var description = EvaluateExpression(instance.Form.DescriptionExpression, instance, entity);
            instance.Description = !string.IsNullOrWhiteSpace(description) ? description : instance.Form.Description;
            
            // Save Entity and Instance 
            string entityHistory = "";
            string instanceHistory = "";
            
            var entitySave = new MultiSave();
            if (entity.IsChanged())
            {
                entitySave.Add(entity);
                entityHistory = "Updated from App - Digital Forms Module";
            }
            else if (entity.ID == Guid.Empty)
            {
                entitySave.Add(entity);
                entityHistory = "Created from App - Digital Forms Module";
            }
        
            entitySave.Save(history: entityHistory);

            // The Instance may have a new Entity ID, since its been added, so get it from the result of the entity save
            instance.Parent.ID = entity.ID;
            
            var instanceSave = new MultiSave();
            if (instance.IsChanged())
            {
                instanceSave.Add((Entity)instance);
                instanceHistory = "Updated from App - Digital Forms Module";
            }
            else if (((Entity)instance).ID == Guid.Empty)
            {
                instanceSave.Add((Entity)instance);
                instanceHistory = "Created from App - Digital Forms Module";
            }
            
            instanceSave.Save(history: instanceHistory);

            // Runs last, so OnSave receives an instance whose parent already carries the saved
            // entity's ID.
            DFUtils.OnSave(instance.GetType(), instance, entity);
        }
    }
}
