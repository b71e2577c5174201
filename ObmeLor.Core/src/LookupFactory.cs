/*
 * Declares the lazily built map from lookup type to definition type, which GetDefinition fills.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ObmeLor.Core
{
    public static partial class LookupFactory
    {
        private static Dictionary<Type, Type> _lookupDefinitions;
    }
}
