/*
 * Provides the shared base for the dynamic grid's editor controls: dependency properties for
 * column name, colour and enabled state, a host reference, and the abstract members each editor
 * implements. Assigning EditorDefinition builds the visible content by calling CreateEditor,
 * optionally adds a read-only information box below it, and applies the current colour, so the
 * definition must be set before the editor's controls are used. Derived editors can call
 * CreateButtons to turn the definition's button descriptions into WPF buttons that follow later
 * changes to them. The generic subclass adds a typed view of the same definition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Core;
using System.ComponentModel;
using System.Windows.Controls.Primitives;

namespace ObmeLor.DynamicGrid;

public abstract class BaseDynamicEditorControl : ContentControl, IDynamicEditorControl
{
    public static readonly DependencyProperty ColumnNameProperty = DependencyProperty.Register(nameof(ColumnName), typeof( string ), typeof( BaseDynamicEditorControl ) );
    public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(nameof(Color), typeof( Color ), typeof( BaseDynamicEditorControl ) );

    /// <summary>
    /// Hides the inherited IsEnabled with a separate dependency property. Only the CLR setter below
    /// calls SetEnabled, so setting the property through SetValue or a binding does not reach the
    /// child controls.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register(nameof(IsEnabled), typeof(bool), typeof( BaseDynamicEditorControl ) );
    
    public abstract bool Changed { get; set; }

    public BaseDynamicEditorControl()
    {
        // EditorDefinition is still null here, so the Color setter only stores the colour; it is
        // applied when the definition is assigned.
        Color = Colors.LightYellow;
    }

    private IBaseEditor _editordefinition;

    public Type ValueType { get; set; }

    public Color Color
    {
        get => (Color) GetValue(ColorProperty);
        // SetColor runs only once a definition exists, because editors create the controls it
        // paints in CreateEditor.
        set
        {
            SetValue(ColorProperty, value);
            if (EditorDefinition != null)
                SetColor(Color);
        }
    }

    public string ColumnName
    {
        get => (string)GetValue(ColumnNameProperty);
        set => SetValue(ColumnNameProperty, value);
    }

    protected TextBox Information { get; private set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IBaseEditor EditorDefinition
    {
        get
        {
            return _editordefinition;
        }
        // value must not be null, since its Information is read at once. Each assignment calls
        // CreateEditor again and replaces Content.
        set
        {
            _editordefinition = value;
            if( _editordefinition.Information != null )
            {
                // DockPanel fills its last child by default, so the information box takes the
                // space left under the editor.
                DockPanel panel = new DockPanel();

                FrameworkElement element = CreateEditor();
                
                element.SetValue(DockPanel.DockProperty, Dock.Top);

                panel.Children.Add(element);

                Information = new TextBox()
                {
                    VerticalAlignment = VerticalAlignment.Stretch,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(5, 0, 0, 0),
                    IsReadOnly = true,
                    Focusable = false,
                    Background = new SolidColorBrush(Colors.WhiteSmoke),
                    BorderBrush = new SolidColorBrush(Colors.Silver)
                };
                Information.SetValue(DockPanel.DockProperty, Dock.Top);

                panel.Children.Add(Information);


                this.Content = panel;
            }
            else
            {
                this.Content = CreateEditor();
            }
            
            // Applied after CreateEditor so the new controls pick up a colour set earlier,
            // including the LightYellow default.
            SetColor(Color);
        }
    }

    /// <summary>
    /// Instantiates the definition's Information type on every call through its parameterless
    /// constructor and shows what it displays for the host's items. Host must be set, since
    /// GetItems is called on it. If the instance is not an IEditorInformation the box is emptied.
    /// Nothing happens until a definition with an Information type has built the box.
    /// </summary>
    protected void UpdateInformation()
    {
        
        if( EditorDefinition?.Information != null && Information != null)
        {
            var editor = Activator.CreateInstance( EditorDefinition.Information ) as IEditorInformation;
            Information.Text = editor?.Display( Host.GetItems() ) ?? "";
        }

    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Loaded { get; set; }

    public abstract void Configure();

    protected abstract FrameworkElement CreateEditor();

    public abstract int DesiredWidth();

    public abstract int DesiredHeight();

    public abstract void SetColor(Color color);

    public abstract void SetFocus();

    public abstract void SetEnabled(bool enabled);

    public abstract void SetVisible(bool visible);

    public abstract object? GetValue(string property);
    public abstract Dictionary<string, object?> GetValues();

    public virtual event EditorControlValueChangedHandler OnEditorValueChanged;

    /// <summary>
    /// Base behaviour only refreshes the information text.
    /// </summary>
    public virtual void SetValue(string property, object? value)
    {
        UpdateInformation();
    }

    public new bool IsEnabled
    {
        get => (bool)GetValue(IsEnabledProperty);
        set
        {
            SetValue(IsEnabledProperty, value);
            SetEnabled(value);
        }
    }

    public IDynamicEditorHost Host { get; set; }

    /// <summary>
    /// Builds one WPF button per EditorButton of an IButtonEditor definition, walking the list in
    /// reverse, and sets bDisableEditor if any of them has DisableEditor. Returns an empty list
    /// when there is no definition, it is not an IButtonEditor, or it has no buttons.
    /// </summary>
    protected List<Button> CreateButtons(out bool bDisableEditor)
    {
        List<Button> buttons = new List<Button>();
        bDisableEditor = false;
        if (EditorDefinition != null)
        {
            if (EditorDefinition is IButtonEditor dineditor && dineditor.Buttons != null)
            {
                foreach (var button in dineditor.Buttons.Reverse<EditorButton>())
                {
                    if (button.DisableEditor)
                        bDisableEditor = true;
                    var control = new Button()
                    {
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        Content = button.Caption,
                        Width = button.Width,
                        Margin = new Thickness(5, 0, 0, 0),
                        Padding = new Thickness(5, 0, 5, 0),
                        Tag = button,
                        IsEnabled = button.IsEnabled,
                        Visibility = button.IsVisible ? Visibility.Visible : Visibility.Collapsed
                    };
                    // The Tag carries the EditorButton, whose Click receives this editor control.
                    control.Click += (o, e) =>
                    {
                        var editbutton = ((Button)o).Tag;
                        (editbutton as EditorButton).Click(this);                        
                    };
                    // These handlers make the WPF button follow later visibility and enabled
                    // changes on its EditorButton.
                    button.OnVisible += (bool visible) =>
                    {
                        control.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                    };
                    button.OnEnabled += (bool enabled) =>
                    {
                        control.IsEnabled = enabled;
                    };
                    buttons.Add(control);
                }
            }
        }
        return buttons;
    }
}

public abstract class BaseDynamicEditorControl<TEditor> : BaseDynamicEditorControl where TEditor : IBaseEditor
{
    /// <summary>
    /// Typed view of the base definition; the getter casts, so a definition of another type
    /// assigned through the base property throws when read here.
    /// </summary>
    public new TEditor EditorDefinition
    {
        get => (TEditor) base.EditorDefinition;
        set => base.EditorDefinition = value;
    }
}
