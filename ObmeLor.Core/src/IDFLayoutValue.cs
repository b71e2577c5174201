/*
 * A layout value of type T that saves into one storage entry and loads from another.
 */
namespace ObmeLor.Core;

public interface IDFLayoutValue<T>
{
    public void Serialize(DFSaveStorageEntry storage);
    public void Deserialize(DFLoadStorageEntry storage);
}
