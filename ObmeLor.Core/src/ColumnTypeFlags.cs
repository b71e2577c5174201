/*
 * Bit flags that can be OR-ed together to describe a set of columns. Each single option has its
 * own bit, from Required (1) to IncludeVisible (4096), and None is 0. The names at the end are
 * preset combinations.
 */
using System;

namespace ObmeLor.Core;

[Flags]
public enum ColumnTypeFlags
{
    None = 0,
    Required = 1 << 0,
    All = 1 << 1,
    Local = 1 << 2,
    IncludeID = 1 << 3,
    IncludeForeignKeys = 1 << 4,
    IncludeLinked = 1 << 5,
    IncludeNestedLinks = 1 << 6,
    IncludeAggregates = 1 << 7,
    IncludeFormulae = 1 << 8,
    IncludeUserProperties = 1 << 9,
    IncludeEditable = 1 << 10,
    IncludeOptional = 1 << 11,
    IncludeVisible = 1 << 12,

    //Common combinations
    DefaultVisible = IncludeID | IncludeVisible,
    /// <summary>
    /// This combines 1 + 8 + 16 + 512 + 1024 + 2048, which gives 3609.
    /// </summary>
    EditorColumns = Required | IncludeID | IncludeForeignKeys | IncludeUserProperties | IncludeEditable | IncludeOptional,
    /// <summary>
    /// Visible and ReportDefault equal IncludeVisible (4096). Column and Lookup equal
    /// DefaultVisible, which is 8 | 4096 = 4104.
    /// </summary>
    Visible = IncludeVisible, ReportDefault = IncludeVisible, Column = DefaultVisible, Lookup = DefaultVisible
}
