/*
 * Exception whose message names the entity type and each duplicated property with its value,
 * joined by "and". For example, a Job with {Code: "A1"} gives "A Job with a Code of (A1) already
 * exists!".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObmeLor.Core;

public class DuplicateCodeException : Exception
{
    private readonly Dictionary<string,object> _duplicates;
    private readonly Type _type;
    
    public DuplicateCodeException(Type type, Dictionary<string, object> duplicates)
    {
        _type = type;
        _duplicates = duplicates;
    }
    
    public override string Message => $"A {_type.Name} with {string.Join(" and ",_duplicates.Select(x =>
        $"a {x.Key} of ({x.Value})"))} already exists!";
}
