/*
 * Adapts typed per-form entity logic to the non-generic IEntityFormUtils interface, so callers
 * that hold only IDigitalFormInstance and Entity reach the typed overrides. EntityFormUtils casts
 * each interface call and forwards it. DelegateEntityFormUtils fills the four operations from
 * delegates given at construction, with fallbacks for all of them except the edit check.
 */
namespace ObmeLor.Core
{
    public abstract class EntityFormUtils<TForm, TEntity, TEntityLink> : IEntityFormUtils
        where TForm : BaseEntityForm<TEntity, TEntityLink, TForm>
        where TEntity : Entity, new()
        where TEntityLink : EntityLink<TEntity>, new()
    {
        public abstract bool CanEditForm(TForm form, TEntity entity);

        public abstract TEntity NewEntity(DigitalForm form);

        public abstract void OnSave(TForm form, TEntity entity);

        public abstract Columns<TEntity> RequiredEntityColumns();

        void IEntityFormUtils.OnSave(IDigitalFormInstance form, Entity entity)
        {
            // The direct casts throw InvalidCastException on a mismatched form or entity, whereas
            // CanEditForm below uses as and passes null instead.
            OnSave((TForm)form, (TEntity)entity);
        }

        bool IEntityFormUtils.CanEditForm(IDigitalFormInstance form, Entity entity)
        {
            return CanEditForm(form as TForm, entity as TEntity);
        }

        Entity IEntityFormUtils.NewEntity(DigitalForm form)
        {
            return NewEntity(form);
        }

        IColumns IEntityFormUtils.RequiredEntityColumns()
        {
            return RequiredEntityColumns();
        }
    }

    public class DelegateEntityFormUtils<TForm, TEntity, TEntityLink> : EntityFormUtils<TForm, TEntity, TEntityLink>
           where TForm : BaseEntityForm<TEntity, TEntityLink, TForm>
        where TEntity : Entity, new()
        where TEntityLink : EntityLink<TEntity>, new()
    {
        public delegate bool CanEditEvent(TForm form, TEntity entity);
        public CanEditEvent OnCanEdit;

        public delegate TEntity NewEntityEvent(DigitalForm form);
        public NewEntityEvent OnNewEntity;

        public delegate void OnSaveEvent(TForm form, TEntity entity);
        public OnSaveEvent SaveEvent;

        public delegate Columns<TEntity> RequiredColumnsEvent();

        public RequiredColumnsEvent RequiredColumns;

        /// <summary>
        /// canEditForm is required, because CanEditForm invokes it without a null check; the other
        /// three may be omitted.
        /// </summary>
        public DelegateEntityFormUtils(CanEditEvent canEditForm, NewEntityEvent onNewEntity = null, OnSaveEvent onSave = null, RequiredColumnsEvent requiredColumns = null)
        {
            OnCanEdit = canEditForm;
            OnNewEntity = onNewEntity;
            SaveEvent = onSave;
            RequiredColumns = requiredColumns;
        }

        public override bool CanEditForm(TForm form, TEntity entity)
        {
            return OnCanEdit(form, entity);
        }

        public override TEntity NewEntity(DigitalForm form)
        {
            // With no delegate, or one that returns null, a fresh TEntity from its parameterless
            // constructor is returned.
            return OnNewEntity?.Invoke(form) ?? new TEntity();
        }

        public override void OnSave(TForm form, TEntity entity)
        {
            // Without a delegate, saving does nothing extra.
            SaveEvent?.Invoke(form, entity);
        }

        public override Columns<TEntity> RequiredEntityColumns()
        {
            // Returns null when no delegate was given.
            return RequiredColumns?.Invoke();
        }
    }
    
}
