/*
 * Lets form field controls save and restore their state, exchange values, and validate themselves,
 * raising FieldChangedEvent when they change.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid
{
    public interface IDynamicFormFieldControl
    {
        event FieldChangedEvent FieldChangedEvent;
        
        void Deserialize(DFLoadStorageEntry storage);
        void Serialize(DFSaveStorageEntry storage);

        object GetValue();
        void SetValue(object value);

        object GetEntityValue();
        object GetData(string field);

		/// <summary>
		/// When this returns false, message is guaranteed to be non-null.
		/// </summary>
		bool Validate([NotNullWhen(false)] out string? message);
    }
}
