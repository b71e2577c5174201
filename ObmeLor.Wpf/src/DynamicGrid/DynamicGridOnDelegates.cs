/*
 * Declares the delegate signatures that dynamic grids and editor forms use for their hooks. These
 * cover item creation, editor customisation and value changes, page loading and unloading,
 * validation, row styling, import, printing, selection and column saving. Most take the raising
 * object as their first argument.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid;

/// <summary>
/// Returns bool, unlike the void OnCreateItem further down, which has the same parameters.
/// </summary>
public delegate bool OnAfterCreateItem(object sender, BaseObject item);

/// <summary>
/// The nullable return type lets a handler return null. Any value inside the returned dictionary
/// may also be null.
/// </summary>
public delegate Dictionary<string, object?>? OnAfterEditorValueChanged(DynamicEditorGrid sender, AfterEditorValueChangedArgs args);

public delegate void OnAfterLoad(IDynamicEditorForm form);

public delegate void OnBeforeLoad(IDynamicEditorForm form);

public delegate void OnCellDoubleClick(object sender, DynamicGridCellClickEventArgs args);

public delegate void OnContextMenuOpening<TKey>(CoreTreeNode<TKey> node, ContextMenu menu);

public delegate void OnCreateEditorControl(string column, BaseEditor editor, IDynamicEditorControl control);

public delegate void OnCreateItem(object sender, BaseObject item);

/// <summary>
/// A parameterless generic factory. It can share the OnCreateItem name with the non-generic
/// delegate because the two differ in type parameter count.
/// </summary>
public delegate T OnCreateItem<T>();

public delegate void OnCustomiseColumns(object sender, DynamicGridColumns columns);

/// <summary>
/// Has the same parameters as OnFormCustomiseEditor but is a separate delegate type, so an instance
/// of one can't be stored in a variable of the other without wrapping it.
/// </summary>
public delegate void OnCustomiseEditor(IDynamicEditorForm sender, object[] items, DynamicGridColumn column, BaseEditor editor);

public delegate void OnCustomiseImport(object sender, CustomiseImportArgs e);

public delegate void OnDoubleClick(object sender, HandledEventArgs args);

public delegate void OnFormCustomiseEditor(IDynamicEditorForm sender, object[] items, DynamicGridColumn column, BaseEditor editor);

/// <summary>
/// Receives the default style alongside the row, so a handler can return that style unchanged or
/// return a replacement.
/// </summary>
public delegate DynamicGridStyle OnGetDynamicGridRowStyle(CoreRow row, DynamicGridStyle defaultstyle);

public delegate BaseEditor OnGetEditor(DynamicGridColumn column);

public delegate decimal OnGetEditorSequence(DynamicGridColumn column);

public delegate void OnGridCustomiseEditor(DynamicEditorGrid sender, DynamicGridColumn column, BaseEditor editor);

public delegate bool OnImportItem(object o);

public delegate void OnLoadEditorButtons<T>(T item, DynamicEditorButtons buttons);

public delegate void OnLoadPage(IDynamicEditorPage page);

public delegate void OnPrintData(object sender);

public delegate void OnReconfigureEditors(DynamicEditorGrid sender);

public delegate void OnSelectPage(DynamicEditorGrid sender, BaseObject[] items);

public delegate void OnUnloadPage(IDynamicEditorPage page, bool saved);

public delegate void OnUpdateOtherEditorHandler(string columnname, object value);

/// <summary>
/// Returns a list of strings for the given items instead of a bool.
/// </summary>
public delegate IList<string> OnValidateData(IDynamicEditorForm sender, BaseObject[] items);

public delegate void PDFDocumentLoadedEvent(object sender, IEntityDocument document);

public delegate void PDFSettingsChangedEvent(object sender, string linecolor, int fontsize);

public delegate void RichTextEditorChanged(object sender);

public delegate void SaveColumnsEvent(object sender, SaveColumnsEventArgs args);

public delegate void SelectItemHandler(object sender, DynamicGridSelectionEventArgs e);
