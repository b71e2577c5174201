/*
 * Declares two internal editor contracts: one holds an untyped Value, and a generic one uses typed
 * get and set methods plus a height.
 */
namespace ObmeLor.DynamicGrid
{
    internal interface IDynamicEditor
    {
        object Value { get; set; }
        bool IsChanged();
    }

    /// <summary>
    /// This interface does not extend IDynamicEditor, so implementing one does not supply the
    /// other.
    /// </summary>
    internal interface IDynamicEditor<T>
    {
        T GetValue();
        void SetValue(T value);
        bool IsChanged();
        void SetChanged(bool Changed);
        int DesiredHeight();
    }
}
