/*
 * Drag-and-drop payload that pairs a DataTable of rows with their entity type; the type is held as
 * its entity name and resolved through CoreUtils on each read.
 */
using System;
using System.Data;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid;

[Serializable]
internal class DynamicGridDragFormat
{
    public DataTable Table { get; set; }

    private string entity;

    public Type Entity
    {
        get => CoreUtils.GetEntity(entity);
        [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(entity))]
        set => entity = CoreUtils.EntityName(value);
    }

    public DynamicGridDragFormat(DataTable table, Type entity)
    {
        Table = table;
        Entity = entity;
    }
}
