/*
 * Marker and data attributes for entity classes and properties. They hold only the values passed
 * to them and have no behaviour of their own.
 */
using System;
using System.Linq.Expressions;

namespace ObmeLor.Core;

public class Caption : Attribute
{
    public Caption(string text)
    {
        Text = text;
        // IncludePath defaults to true and can be switched off with a named argument.
        IncludePath = true;
    }
    
    public string Text { get; set; }
    public bool IncludePath { get; set; }
}

public class SecondaryIndexAttribute : Attribute
{
    public SecondaryIndexAttribute() { }
}

public class EntityRelationshipAttribute : Attribute
{
    public EntityRelationshipAttribute(DeleteAction action)
    {
        Action = action;
    }
    public DeleteAction Action { get; set; }
}

/// <summary>
/// Restricted to properties, while Unrecoverable below is restricted to classes; the other
/// attributes here carry no usage restriction.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class ExternalStorageAttribute : Attribute
{
    public ExternalStorageAttribute() { }
    
}

public class ObsoletePropertyAttribute : Attribute
{
    public string ReplacementProperty { get; set; }
    public ObsoletePropertyAttribute(string replacement) => ReplacementProperty = replacement;
}
[AttributeUsage(AttributeTargets.Class)]
public class UnrecoverableAttribute : Attribute
{
    public UnrecoverableAttribute()
    {
    }
}
