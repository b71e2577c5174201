/*
 * Lists the report export formats, plus a parameterless callback for export definition clicks.
 */
namespace ObmeLor.Wpf.Reports;

public delegate void ReportExportDefinitionClicked();

public enum ReportExportType
{
    PDF,
    HTML,
    RTF,
    Excel,
    Text,
    Image
}
