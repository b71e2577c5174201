/*
 * Exception for an unexpected enum value; its message names the enum type and, when given, the
 * value.
 */
using System;

namespace ObmeLor.Core
{
    public class InvalidEnumException<T> : Exception where T : Enum
    {
        public InvalidEnumException(T value) : base($"Invalid value {value} for enum {typeof(T).Name}")
        {

        }

        public InvalidEnumException() : base($"Invalid value for enum {typeof(T).Name}")
        {

        }
    }
}
