/*
 * Exception for a required property left blank. Its message, such as "Job: Code may not be blank",
 * is built from the type name and the property.
 */
using System;

namespace ObmeLor.Core;

public class NullCodeException : Exception
{
    private readonly string _property;
    private readonly Type _type;
    
    public NullCodeException(Type type, string property)
    {
        _type = type;
        _property = property;
    }

    public override string Message => $"{_type.Name}: {_property} may not be blank";
}
