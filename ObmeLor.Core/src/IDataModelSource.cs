/*
 * Supplies a named section's data model for a Selection and exposes an event for data model
 * updates.
 */
namespace ObmeLor.Core;

public interface IDataModelSource
{
    public string SectionName { get; }
    DataModel DataModel(Selection selection);
    public event DataModelUpdateEvent OnUpdateDataModel;
}
