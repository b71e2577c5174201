using System;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid;

/// <summary>
/// A single editor control embedded into a DynamicGrid form.
/// </summary>
public interface IDynamicEditorControl
{

    /// <summary>
    /// The column represented by this editor
    /// </summary>
    string ColumnName { get; set; }

    /// <summary>
    /// Whether this editor has completed initialisation.
    /// </summary>
    bool Loaded { get; set; }

    /// <summary>
    /// Whether this editor has been modified since being loaded.
    /// Is re-initialised when value is loaded.
    /// Useful for calling/re-calling the OnChanged event on the parent
    /// dynamic grid / page
    /// </summary>
    bool Changed { get; set; }

    /// <summary>
    /// The editor configuration - determines what type of control / how the editor
    /// draws itself.
    /// </summary>
    IBaseEditor EditorDefinition { get; set; }

    /// <summary>
    /// Whether the in-place editor is enabled or not. 
    /// </summary>
    bool IsEnabled { get; set; }

    /// <summary>
    /// Set the focus to this editor control.
    /// </summary>
    void SetFocus();


    /// <summary>
    /// The height this editor control wants to be.
    /// </summary>
    int DesiredHeight();

    /// <summary>
    /// Fires after the editor value has changed for any reason.
    /// </summary>
    event EditorControlValueChangedHandler OnEditorValueChanged;

    /// <summary>
    /// Configure the control - loads from <see cref="EditorDefinition"/> and customises the
    /// way the control works.
    /// </summary>
    void Configure();

    /// <summary>
    /// Enable or disable the control.
    /// </summary>
    /// <param name="enabled">Whether to enable or disable the control</param>
    void SetEnabled(bool enabled);

    /// <summary>
    /// Show or hide the control.
    /// </summary>
    /// <param name="enabled">Whether to show or hide the control.</param>
    void SetVisible(bool enabled);
    
    /// <summary>
    /// Set one of the properties for the <see cref="EditorDefinition"></see>
    /// to a given value <paramref name="value"></paramref>
    /// </summary>
    /// <param name="property">The name of the property to change</param>
    /// <param name="value">The value of the property</param>
    void SetValue(string property, object value);

    /// <summary>
    /// Retrieve the value of one of the properties of <see cref="EditorDefinition"></see>
    /// by it's name.
    /// </summary>
    /// <param name="property">The property to retrieve</param>
    object GetValue(string property);

    /// <summary>
    /// The host of this control. It is read-write, so whatever places the control can assign it.
    /// </summary>
    IDynamicEditorHost Host { get; set; }
	
}

/// <summary>
/// The specific type of an editor control - specifies the <see cref="Value"/>
/// property to retrieve and set the value of this editor control.
/// </summary>
/// <typeparam name="T">The type of the editor's value</typeparam>
public interface IDynamicEditorControl<T> : IDynamicEditorControl
{
    /// <summary>
    /// The value of the editor.
    /// </summary>
    T Value { get; set; }
    /// <summary>
    /// A runtime Type held next to the compile-time T; the compiler does not tie the two together,
    /// so ValueType can be set to any Type.
    /// </summary>
    Type ValueType { get; set; }
}
