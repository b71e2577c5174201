/*
 * Contract for a digital-form field control: it loads and saves through DF storage entries,
 * exposes values and named data, validates, and signals changes.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Media;
using ObmeLor.Core;

namespace PRS.Avalonia.DigitalForms;

internal interface IDigitalFormField
{
    event FieldChangedEvent FieldChangedEvent;
    void Deserialize(DFLoadStorageEntry storage);
    void Serialize(DFSaveStorageEntry storage);
    object GetValue();
    void SetValue(object value);
    object GetEntityValue();
    object GetData(string field);
    /// <summary>
    /// NotNullWhen(false) means message is guaranteed non-null whenever validation fails.
    /// </summary>
    bool Validate([NotNullWhen(false)] out string? message);
    void SetBackground(IBrush brush, bool defaultColour);

    bool GetEnabled();
    void SetEnabled(bool enabled);
}
