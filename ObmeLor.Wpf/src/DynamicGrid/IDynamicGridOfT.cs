using System;
using System.Collections.Generic;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid;

/// <summary>
/// Return true to keep the row.
/// </summary>
public delegate bool OnFilterRecord(CoreRow row);

public delegate void OnCustomiseEditor<T>(IDynamicEditorForm sender, T[] items, DynamicGridColumn column, BaseEditor editor);

/// <summary>
/// Adds a message to errors for each problem found. An empty list means the items passed
/// validation.
/// </summary>
public delegate void ValidateEvent<T>(DynamicGrid<T> sender, T[] items, List<String> errors) where T : BaseObject, new();

/// <summary>
/// An interface for a DynamicGrid that is bound to a specific type
/// </summary>
/// <typeparam name="T">A Type derived from <see cref="BaseObject"/></typeparam>
public interface IDynamicGrid<T> : IDynamicGrid where T : BaseObject, new()
{

    /// <summary>
    /// Raised for each editor on an edit form, so its settings can be adjusted for the items being
    /// edited.
    /// </summary>
    event OnCustomiseEditor<T>? OnCustomiseEditor;
    
    /// <summary>
    /// Creates a new instance of the Type
    /// </summary>
    T CreateItem();

    /// <summary>
    /// Loads the item based on the row
    /// </summary>
    /// <param name="row">The row that will be loaded</param>
    /// <returns>An instance of the Type, loaded.</returns>
    T LoadItem(CoreRow row);

    /// <summary>
    /// Saves a single item
    /// </summary>
    /// <param name="item">The item to save</param>
    void SaveItem(T item);

    /// <summary>
    /// Saves the items
    /// </summary>
    /// <param name="items">Items to save</param>
    void SaveItems(IEnumerable<T> items);

    /// <summary>
    /// Deletes the specified rows
    /// </summary>
    /// <param name="rows">The rows to delete</param>
    void DeleteItems(CoreRow[] rows);

    /// <summary>
    /// Edits a list of items
    /// </summary>
    /// <param name="items">The items to edit</param>
    /// <returns>True if the saves applied successfully</returns>
    bool EditItems(T[] items, Func<Type, CoreTable>? PageDataHandler = null, bool PreloadPages = false);
    /// <summary>
    /// Copies objs into the matching rows by position, so both arrays must be the same length. When
    /// invalidateRows is true, the rows are redrawn.
    /// </summary>
    void UpdateRows(CoreRow[] rows, T[] objs, bool invalidateRows = true);
}
