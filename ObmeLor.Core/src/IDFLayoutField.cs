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

    void IDFLayoutFieldConverter.ConvertProperties(DFLayoutFieldProperties from, DFLayoutFieldProperties to)
        => ConvertProperties((TFrom)(object)from, (TTo)(object)to);

    object IDFLayoutFieldConverter.Convert(DFLayoutFieldProperties from, object fromValue, DFLayoutFieldProperties toProperties)
        => Convert((TFrom)(object)from, fromValue is TFromValue value ? value : default!, (TTo)(object)toProperties)!;
}

/// <summary>
/// Marks a field type that can be placed on a form and stores a value.
/// </summary>
public interface IDFLayoutFormField
{
}

/// <summary>
/// Field properties whose value is of type TValue.
/// </summary>
public interface IDFLayoutFieldProperties<TValue>
{
}

/// <summary>
/// Marks a field type that is kept for old forms but not offered for new ones.
/// </summary>
public interface IDFLayoutObsoleteField
{
}
