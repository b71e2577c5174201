/*
 * Marks a grid that can start an import through one parameterless call.
 */
namespace ObmeLor.DynamicGrid
{
    public interface IImportDynamicGrid
    {
        void DoImport();
    }
}
