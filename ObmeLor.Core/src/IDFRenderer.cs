/*
 * Gets and sets form field values by name, reads a data field of a field, and sets a field's
 * colour, which defaults to null.
 */
using System.Drawing;

namespace ObmeLor.Core;

public interface IDFRenderer
{
    object? GetFieldValue(string field);
    object? GetFieldData(string fieldName, string dataField);
    void SetFieldValue(string field, object? value);
    void SetFieldColour(string field, Color? colour = null);
}
