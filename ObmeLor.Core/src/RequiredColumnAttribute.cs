/*
 * Marker attribute with no data; only its presence carries meaning.
 */
using System;

namespace ObmeLor.Core;

public class RequiredColumnAttribute : Attribute
{
    public RequiredColumnAttribute()
    {
        
    }
}
