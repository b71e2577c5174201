/*
 * Marks a grid that can run an export through one parameterless call.
 */
namespace ObmeLor.DynamicGrid
{
    public interface IExportDynamicGrid
    {
        void DoExport();
    }
}
