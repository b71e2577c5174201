/*
 * ReportTemplate is an entity that describes a report. It holds the report's name, printer, RDL,
 * script, data model and section, plus flags for visibility and record selection. Attributes
 * choose each property's editor and the editor order. The nested PrinterLookups builds the printer
 * choices from ReportPrinters.
 */
using System;

namespace ObmeLor.Core.Reports;

[UserTracking(false)]
public class ReportTemplate : Entity, IPersistent, IRemotable, ILicense<CoreLicense>
{
    /// <summary>
    /// A format string for string.Format. {0} supplies the type of the Model property, and each
    /// doubled brace becomes one literal brace in the output.
    /// </summary>
    public static readonly String DefaultScriptTemplate =
        @"using System;
using System.Linq;
using System.Runtime;
using ObmeLor.Core;
using Selnoto.Classes;

public class Report
{{

    public {0} Model {{ get; set; }}
    public IEnumerable<String> RequiredTables {{ get; set; }}

    public bool Init()
    {{
        return true;
    }}

    public bool Populate()
    {{
        return true;
    }}

}}";

    [TextBoxEditor]
    [EditorSequence(1)]
    public String Name { get; set; }

    /// <summary>
    /// Both the Visible and Editable arguments are set to Hidden for the printer editor.
    /// </summary>
    [ComboLookupEditor(typeof(PrinterLookups), Visible = ObmeLor.Core.Visible.Hidden, Editable = Editable.Hidden)]
    [EditorSequence(2)]
    public String PrinterName { get; set; }

    [NullEditor]
    public String RDL { get; set; }

    [CheckBoxEditor]
    [EditorSequence(3)]
    public bool Visible { get; set; } = true;

    [CheckBoxEditor]
    [EditorSequence(4)]
    public bool AllRecords { get; set; }

    [CheckBoxEditor]
    [EditorSequence(5)]
    public bool SelectedRecords { get; set; } = true;

    [CheckBoxEditor]
    [EditorSequence(6)]
    public bool OptimiseData { get; set; }

    [NullEditor]
    public String Script { get; set; }

    [NullEditor]
    public String DataModel { get; set; }

    [NullEditor]
    public String Section { get; set; }

    [Obsolete("All Reports are now Fast Reports-based")]
    [NullEditor]
    public bool IsRDL { get; set; }

    private class PrinterLookups : LookupGenerator<Object>
    {
        public PrinterLookups(object[] items) : base(items)
        {
            // The empty-string entry comes first, so a template can have no printer. Each
            // registered name then follows, passed twice to AddValue.
            AddValue("", "No Printer Selected");
            // Reads ReportPrinters.All once, when the lookup is constructed. Printers registered
            // afterwards do not appear in this instance.
            foreach (var item in ReportPrinters.All)
            {
                AddValue(item, item);
            }
        }
    }
}
