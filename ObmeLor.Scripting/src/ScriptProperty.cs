using System;
using System.Collections.Generic;

namespace ObmeLor.Scripting
{
    /// <summary>
    /// Represents a Name and Value pair that can be used to return values from the scripting platform.
    /// </summary>
    public class ScriptProperty : Dictionary<String, Object?>
    {
        /// <summary>
        /// Value is not nullable here, though the property allows null later.
        /// </summary>
        public ScriptProperty(string name, Object value)
        {
            Name = name;
            Value = value;
        }
        
        public string Name { get; set; }
        public Object? Value { get; set; }
        
    }
}
