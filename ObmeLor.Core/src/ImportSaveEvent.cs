/*
 * Delegate that passes an entity, typed as object, along with its sender.
 */
namespace ObmeLor.Core;

public delegate void ImportSaveEvent(object sender, object entity);
