/*
 * Declares lookup editor controls, which expose their lookup definition and accept a CoreTable of
 * lookup values. Also declares delegates that define a lookup, or build an IFilter from a type,
 * optionally with a column name.
 */
using System;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid;

public delegate void OnDefineLookup(ILookupEditorControl editor);

public delegate IFilter OnDefineLookupFilter(Type type, string column);

public delegate IFilter OnDefineFilter(Type type);

public interface ILookupEditorControl : IDynamicEditorControl
{
    ILookupEditor LookupEditorDefinition { get; }
    void LoadLookups(CoreTable values);
}
