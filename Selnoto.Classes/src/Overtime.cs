using ObmeLor.Core;

namespace Selnoto.Classes;

/// <summary>
/// Represents the overtime rule that applies to an employee.
/// </summary>
public class Overtime : Entity, IRemotable, IPersistent, IOvertime, ILicense<TimeManagementLicense>
{
    private string fCode;
    /// <summary>
    /// A human-friendly unique identifier for the overtime rule
    /// </summary>
    [UniqueCodeEditor(Visible = Visible.Hidden, Editable = Editable.Enabled)]
    [EditorSequence(1)]
    public string Code { 
        get => GetValue(nameof(Code), ref fCode);
        set {
            // Equal values return early so no change is recorded when the same code is assigned
            // again.
            if (string.Equals(fCode, value))
                return; 
            SetValue(nameof(Code), ref fCode, value); 
        }
    }

    private string fDescription;
    /// <summary>
    /// An optional description for the overtime rule
    /// </summary>
    [TextBoxEditor(Visible = Visible.Hidden)]
    [EditorSequence(2)]
    public string Description { get => GetValue(nameof(Description), ref fDescription); 
        set {
            // Skips SetValue when nothing changed, matching the Code setter.
            if (string.Equals(fDescription, value))
                return;
            SetValue(nameof(Description), ref fDescription, value); 
        } 
    }

    /// <inheritdoc />
    public Overtime() 
    {
        // Strings start empty rather than null so comparisons and display don't need null checks.
        fCode = "";
        fDescription = "";
    }
}
