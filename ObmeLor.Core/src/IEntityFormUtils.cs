/*
 * Ties forms to entities: edit checks, creating a new entity, handling saves, and the entity
 * columns a form requires.
 */
namespace ObmeLor.Core;

public interface IEntityFormUtils
{
    bool CanEditForm(IDigitalFormInstance form, Entity entity);
    Entity NewEntity(DigitalForm form);
    void OnSave(IDigitalFormInstance form, Entity entity);
    IColumns RequiredEntityColumns();
}
