using System;


namespace ObmeLor.Core;

/// <summary>
/// A named field on a form layout.
/// </summary>
public interface IDFLayoutField
{
    public string Name { get; set; }

    public DFLayoutFieldProperties GetProperties();
}

/// <summary>
/// Converts a field's settings and value when the field changes from one field type to another.
/// </summary>
public interface IDFLayoutFieldConverter
{
    public void ConvertProperties(DFLayoutFieldProperties from, DFLayoutFieldProperties to);
    /// <summary>
    /// The value is converted with reference to both the old and the new settings.
    /// </summary>
    public object Convert(DFLayoutFieldProperties from, object fromValue, DFLayoutFieldProperties toProperties);
}

/// <summary>
/// Typed form of the converter; each value type must match its settings type.
/// </summary>
public interface IDFLayoutFieldConverter<TFrom, TFromValue, TTo, TToValue> : IDFLayoutFieldConverter
    where TFrom : IDFLayoutFieldProperties<TFromValue>
    where TTo : IDFLayoutFieldProperties<TToValue>
{
    public void ConvertProperties(TFrom properties, TTo toProperties);
    public TToValue Convert(TFrom properties, TFromValue value, TTo toProperties);
}
