using ObmeLor.Core;

namespace PRS.Shared.Events
{
    /// <summary>
    /// An event whose settings are read and written as one properties object.
    /// </summary>
    public interface IPropertiesEvent<TProperties> where TProperties : BaseObject, new()
    {
        TProperties GetProperties();
        void SetProperties(TProperties properties);
    }
}
