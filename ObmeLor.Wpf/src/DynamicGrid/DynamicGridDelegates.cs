/*
 * Declares the delegate signatures that grids, editor forms, tab controls, form designers and
 * editor controls in this namespace use for their events and callbacks. Most follow the
 * sender-plus-args pattern, but several take the grid, editor, column or control directly, and
 * some return a value to the caller.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;

using Syncfusion.XlsIO;
using ObmeLor.WPF;
using System.Linq;
using Syncfusion.Data;
using ObmeLor.Clients;
using Syncfusion.UI.Xaml.Grid;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// Called with one row item and one column, and returns the editor to use for that pair, so it
    /// can give different items different editors.
    /// </summary>
    public delegate ObmeLor.Core.BaseEditor DefineEditorEventHandler(object item, DynamicGridColumn column);

    /// <summary>
    /// Handlers request cancellation by setting args.Cancel on the CancelEventArgs they receive.
    /// </summary>
    public delegate void DynamicGridSaveEvent(object sender, CancelEventArgs args);

    /// <summary>
    /// Raised after a DynamicGrid has generated columns (from layout or automatically)
    /// </summary>
    /// <param name="sender">The grid sending this event</param>
    /// <param name="args">Parameters for the event</param>
    public delegate void GenerateColumnsEvent(object sender, GenerateColumnsEventArgs args);

    public delegate void GetAvailableColumnsEvent(GetAvailableColumnsEventArgs args);

    /// <summary>
    /// Raised whenever a value column's edit has changed.
    /// </summary>
    /// <param name="column">The column whose value has changed</param>
    /// <param name="args">Details of the change</param>
    public delegate void DynamicColumnEntityChangedEvent(IDynamicColumnBase column, DynamicColumnEntityChangedEventArgs args);

    /// <summary>
    /// Receives the editor form together with every item being saved, as a BaseObject array.
    /// </summary>
    public delegate void EntitySaveEvent(IDynamicEditorForm editor, BaseObject[] items);

    public delegate void DynamicTabControlChangedEvent(object sender, EventArgs args);

    public delegate void DynamicTabControlCreateEvent(object sender, DynamicTabControlEventArgs args);

    public delegate void DynamicTabItemCloseEvent(object sender, DynamicTabControlEventArgs args);

    public delegate void DynamicTabItemRenamedEvent(object sender, DynamicTabItemRenamedEventArgs args);

    public delegate void DynamicTabItemContextMenuEvent(object sender, DynamicTabItemContextMenuEventArgs args);

    /// <summary>
    /// Receives the pressed button and the grid's rows, and returns a bool to its caller.
    /// </summary>
    public delegate bool DynamicGridButtonClickEvent(System.Windows.Controls.Button button, CoreRow[] rows);

    /// <summary>
    /// Takes no arguments, so handlers must read the changed field's state themselves.
    /// </summary>
    public delegate void FieldChangedEvent();

    /// <summary>
    /// The handler builds and returns the FrameworkElement for the element described in the args.
    /// </summary>
    public delegate FrameworkElement DynamicFormCreateElementDelegate(object sender, DynamicFormCreateElementArgs e);

    public delegate void DynamicFormAfterRenderDelegate(DynamicFormDesignGrid sender);

    public delegate void DynamicFormAfterDesignDelegate(object sender);

    public delegate void DynamicFormDesignChangedDelegate(object sender);

    /// <summary>
    /// Passes the design grid together with the name of the field that changed.
    /// </summary>
    public delegate void DynamicFormOnChangedDelegate(DynamicFormDesignGrid sender, string fieldName);

    public delegate void DynamicSplitPanelChanged(object sender, DynamicSplitPanelSettings e);

    /// <summary>
    /// Delivers the changed values in one dictionary, keyed by string, so one change can report
    /// several fields.
    /// </summary>
    public delegate void EditorControlValueChangedHandler(IDynamicEditorControl sender, Dictionary<string, object> values);

}
