/*
 * Carries the file name for an import customisation step.
 */
namespace ObmeLor.DynamicGrid;

public class CustomiseImportArgs
{
    public string FileName { get; set; }
}
