/*
 * Registers an "Array" expression function that builds a typed, zero-filled array from a type name
 * and a length. Type names are resolved through a fixed alias table first and then through runtime
 * type lookup. ConvertType throws when neither finds the name, while TryConvertType reports
 * failure through its return value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using ObmeLor.Core;

namespace ObmeLor.Core
{
    internal static class ArrayFunctions
    {
        public const string GROUP = "Array";

        /// <summary>
        /// Keys use the default case-sensitive comparer, so "Int" misses here and falls through to
        /// Type.GetType.
        /// </summary>
        private static readonly Dictionary<string, Type> _types = new Dictionary<string, Type>()
        {
            { "sbyte", typeof(sbyte) },
            { "byte", typeof(byte) },
            { "short", typeof(short) },
            { "ushort", typeof(ushort) },
            { "int", typeof(int) },
            { "uint", typeof(uint) },
            { "long", typeof(long) },
            { "ulong", typeof(ulong) },
            { "float", typeof(float)},
            { "double", typeof(double) },
            { "decimal", typeof(decimal) },
            { "bool", typeof(bool) },
            { "char", typeof(char) },
            { "string", typeof(string) },
            { "TimeSpan", typeof(TimeSpan) },
            { "DateTime", typeof(DateTime) },
        };

        public static void Register()
        {
            CoreExpression.RegisterFunction(GROUP, "Create a new array, with the given type and length.", GROUP,
                new[] { "string type", "int length"}, 
                (p, v, c) =>
                {
                    // An unknown name throws before any array is made; "int" with length 3 yields
                    // an int[3] of zeros.
                    var type = ConvertType(p[0].Evaluate<string>(v));
                    var length = p[1].Evaluate<int>(v);
                    return Array.CreateInstance(type, length);
                }
            );


        }

        public static bool TryConvertType(string str, [NotNullWhen(true)] out Type type)
        {
            if (_types.TryGetValue(str, out type)) return true;
            // The fallback needs a namespace-qualified name such as "System.Guid"; a bare "Guid"
            // is not found.
            type = Type.GetType(str);
            if (type != null) return true;
            return false;
        }

        public static Type ConvertType(string str)
        {
            if (TryConvertType(str, out var type)) return type;
            throw new Exception($"Invalid type {str}");

        }
    }
}
