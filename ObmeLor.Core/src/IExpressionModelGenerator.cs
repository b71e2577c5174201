/*
 * Produces a list of variable names from a set of items.
 */
using System.Collections.Generic;

namespace ObmeLor.Core;

public interface IExpressionModelGenerator
{
    List<string> GetVariables(object[] items);
}
