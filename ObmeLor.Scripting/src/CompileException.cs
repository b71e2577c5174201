using System;

namespace ObmeLor.Scripting
{
    /// <summary>
    /// Represents errors that occur when the script cannot be compiled
    /// </summary>
    public class CompileException : Exception
    {
        public CompileException()
            : base("Unable to compile script!")
        {
        }
    }
}
