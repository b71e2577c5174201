/*
 * Reads a named style property, given a default value, and writes one as an object.
 */
using ObmeLor.Core;

namespace ObmeLor.Core;

public interface IDFLayoutTextControl
{
    public T GetStyleProperty<T>(string property, T defaultValue);

    public void SetStyleProperty(string property, object value);
}
