/*
 * Registers three parameterless functions in the "Date" group through
 * CoreExpression.RegisterFunction, and CoreExpression's static constructor calls Register. Each
 * lambda reads the clock when an expression runs, not at registration.
 */
using System;
using Expressive;

namespace ObmeLor.Core;

internal static class DateFunctions
{
    public const string GROUP = "Date";
    
    public static void Register()
    {
        CoreExpression.RegisterFunction("Now", "Returns the current date and time.", GROUP, Array.Empty<string>(), 
            (p, vars, c) => DateTime.Now);
        CoreExpression.RegisterFunction("Today", "Returns the current date.", GROUP, Array.Empty<string>(), 
            (p, vars, c) => DateTime.Today);
        CoreExpression.RegisterFunction("DateTime_MinValue", "Returns the minimum value for a date and time.", GROUP, Array.Empty<string>(), 
            (p, vars, c) => DateTime.MinValue);
    }
}
