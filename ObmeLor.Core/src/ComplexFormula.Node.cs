/*
 * The root contract for formula nodes: each node reports its source TType and can be turned into a
 * named IComplexColumn.
 */
using System;

namespace ObmeLor.Core;


public interface IComplexFormulaNode
{
    Type TType { get; }

    IComplexColumn ToColumn(string columnName);
}
