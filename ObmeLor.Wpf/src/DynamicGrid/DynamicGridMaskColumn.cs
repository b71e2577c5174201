/*
 * Base for columns whose cells are edited as masked text. The display template is a label bound
 * through the subclass converter. The edit template is a bordered DockPanel holding a text box,
 * with the subclass behaviour attached, plus optional buttons. A button click converts the text
 * back to a value, runs the button's Clicked handler, writes the returned value back as text and
 * pushes it to the source. Binding notifications from the text box bubble to the panel:
 * OnTargetUpdated lets subclasses change button images and visibility through UpdateButtons, and
 * OnSourceUpdated hands the text to SourceUpdated.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using ObmeLor.Core;
using Syncfusion.UI.Xaml.Grid;

namespace ObmeLor.DynamicGrid;

using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Core;
using ObmeLor.WPF;
using Microsoft.Xaml.Behaviors;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.TreeGrid;

/// <summary>
/// Carries the value into a Clicked handler, which may replace Value to return a new one.
/// </summary>
public class DynamicGridMaskColumnButtonClickArgs
{
    public object? Value { get; set; }

    public DynamicGridMaskColumnButtonClickArgs(object? value)
    {
        Value = value;
    }
}
public class DynamicGridMaskColumnButton
{
    public ImageSource Image { get; set; }
    public Visibility Visibility { get; set; }
    /// <summary>
    /// Buttons start visible, because Visible is the default value of the Visibility enum, and dock
    /// on the right unless set otherwise.
    /// </summary>
    public DynamicGridMaskColumnButtonPosition Position { get; set; } = DynamicGridMaskColumnButtonPosition.Right;
    public Action<DynamicGridMaskColumnButton, DynamicGridMaskColumnButtonClickArgs> Clicked { get; set; }

    /// <summary>
    /// With no Clicked handler the input value is returned unchanged.
    /// </summary>
    public object? DoClick(object? value)
    {
        var args = new DynamicGridMaskColumnButtonClickArgs(value);
        Clicked?.Invoke(this, args);
        return args.Value;
    }
}

public abstract class DynamicGridMaskColumn<TEditor> : 
    DynamicGridEditorColumn<TEditor, GridTemplateColumn, TreeGridTemplateColumn> where TEditor : class, new()
{
    
    protected abstract Behavior CreateBehaviour();
    protected abstract IValueConverter CreateConverter();
    
    /// <summary>
    /// The mapping argument is either the grid or the tree mapping name. One converter instance
    /// serves both bindings created here.
    /// </summary>
    protected virtual Tuple<DataTemplate, DataTemplate> CreateTemplates(GridColumnBase column, TEditor editor, string mapping)
    {
        
        var converter = CreateConverter();
        
        // Cell template - just shows a label.
        var cellTemplate = TemplateGenerator.CreateDataTemplate(() =>
        {
            var label = new Label();
            // The label follows the column's TextAlignment; any value other than Left or Center,
            // Justify included, aligns right.
            label.HorizontalContentAlignment = column.TextAlignment == TextAlignment.Left
                ? HorizontalAlignment.Left
                : column.TextAlignment == TextAlignment.Center
                    ? HorizontalAlignment.Center
                    : HorizontalAlignment.Right;
            label.VerticalContentAlignment = VerticalAlignment.Center;
            var binding = new Binding()
            {
                Path = new PropertyPath(mapping),
                Converter = converter!
            };
            label.SetBinding(ContentControl.ContentProperty, binding);

            return label;
        });

        // Edit template - allows the text to be overwritten.
        var editTemplate = TemplateGenerator.CreateDataTemplate(() =>
        {
            var border = new Border()
            {
                BorderBrush = new SolidColorBrush(Colors.Gray),
                BorderThickness = new Thickness(0.75),
                Padding = new Thickness(0),
                Margin = new Thickness(0)
            };

            var panel = new DockPanel();
            // The text box binding notifies on both source and target updates, so these routed
            // events bubble up from the text box to the panel.
            panel.SourceUpdated += OnSourceUpdated;
            panel.TargetUpdated += OnTargetUpdated;
            border.Child = panel;

            var textbox = new TextBox()
            {
                CharacterCasing = CharacterCasing.Upper,
                BorderThickness = new Thickness(0),
                VerticalContentAlignment = VerticalAlignment.Center,
                TextAlignment = column.TextAlignment,
                Background = new SolidColorBrush(Colors.White)
            };
            var binding = new Binding()
            {
                Path = new PropertyPath(mapping),
                Converter = converter!,
                NotifyOnSourceUpdated = true,
                NotifyOnTargetUpdated = true

            };
            textbox.SetBinding(TextBox.TextProperty, binding);
            
            var behaviour = CreateBehaviour();
            // A null behaviour leaves an ordinary text box with no mask.
            if (behaviour != null)
                Interaction.GetBehaviors(textbox).Add(behaviour);

            // Marks the text box as the element to receive focus inside the edit cell.
            textbox.SetValue(FocusManagerHelper.FocusedElementProperty, true);
            // The text box is added to the panel last, so as the DockPanel's last child it fills
            // the space left between the docked buttons.
            textbox.SetValue(DockPanel.DockProperty, Dock.Left);

            // Each button definition is stored in its Button's Tag, so the update handlers can
            // find the definition again from the panel's children.
            var buttons = CreateButtons();
            if (buttons != null && buttons.Any())
            {
                foreach (var def in buttons)
                {
                    var button = new Button()
                    {
                        Tag = def,
                        Content = new Image()
                        {
                            Source = def.Image
                        },
                        Padding = new Thickness(2),
                        Width = 25,
                        BorderThickness = new Thickness(0),
                        Background = new SolidColorBrush(Colors.White),
                        Visibility = def.Visibility
                    };
                    button.Click += (sender, args) =>
                    {
                        var clickConverter = CreateConverter();
                        // If there is no converter, or ConvertBack yields null, the raw text is
                        // passed to the handler. For a duration, "01:00" becomes a TimeSpan, gains
                        // 15 minutes and is written back as "01:15".
                        var val = clickConverter?.ConvertBack(textbox.Text, typeof(object), null, CultureInfo.CurrentCulture) ?? textbox.Text;
                        val = def.DoClick(val);
                        textbox.Text = clickConverter != null
                            ? clickConverter.Convert(val, typeof(string), null, CultureInfo.CurrentCulture) as string ?? ""
                            : val?.ToString() ?? "";
                        // Pushes the new text to the bound property at once instead of waiting for
                        // the normal update trigger.
                        textbox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

                        // Image and visibility are read again because the handler may have changed
                        // them on the definition.
                        button.Content = new Image()
                        {
                            Source = def.Image
                        };
                        button.Visibility = def.Visibility;
                    };
                    // Only Left-positioned buttons dock left; every other position docks right.
                    button.SetValue(DockPanel.DockProperty,
                        def.Position == DynamicGridMaskColumnButtonPosition.Left ? Dock.Left : Dock.Right);
                    panel.Children.Add(button);
                }
            }
            
            panel.Children.Add(textbox);

            return border;
        });

        return new Tuple<DataTemplate, DataTemplate>(cellTemplate, editTemplate);
    }

    protected override void Configure(GridTemplateColumn column, TEditor editor)
    {
        var (cellTemplate, editTemplate) = CreateTemplates(column, editor, MappingName);
        column.CellTemplate = cellTemplate;
        column.EditTemplate = editTemplate;
        // With the bound value turned off, the template's DataContext is the row record, so the
        // mapping path resolves against that record.
        column.SetCellBoundValue = false;
    }

    protected override void Configure(TreeGridTemplateColumn column, TEditor editor)
    {
        var (cellTemplate, editTemplate) = CreateTemplates(column, editor, TreeMappingName);
        column.CellTemplate = cellTemplate;
        column.EditTemplate = editTemplate;
        column.SetCellBoundValue = false;
    }

    /// <summary>
    /// Null means the edit template gets no buttons.
    /// </summary>
    protected virtual DynamicGridMaskColumnButton[] CreateButtons() => null;

    /// <summary>
    /// Runs when a value flows from the source into the text box. The text is converted back,
    /// UpdateButtons may adjust the definitions, and then every button is redrawn from its Tag. A
    /// button whose Tag is not a definition gets no image and is hidden.
    /// </summary>
    private void OnTargetUpdated(object sender, DataTransferEventArgs e)
    {
        if (sender is DockPanel panel && e.Source is TextBox textbox && e.Property == TextBox.TextProperty)
        {
            var buttons = panel?.Children.OfType<Button>().ToArray();
            if (buttons?.Select(x => x.Tag).OfType<DynamicGridMaskColumnButton>().ToArray() is { } defs && defs.Any())
            {
                var converter = CreateConverter();
                var val = converter?.ConvertBack(textbox.Text, typeof(object), null, CultureInfo.CurrentCulture) ?? textbox.Text;
                
                UpdateButtons(val, defs);
                
                if (buttons != null)
                    foreach(var button in buttons)
                    {
                        var def = button.Tag as DynamicGridMaskColumnButton;
                        button.Content = new Image()
                        {
                            Source = def?.Image
                        };
                        button.Visibility = def?.Visibility ?? Visibility.Hidden;
                    }
            }
        }
    }
    
    /// <summary>
    /// Does nothing by default; subclasses change Image or Visibility on the definitions here.
    /// </summary>
    protected virtual void UpdateButtons(object? value, DynamicGridMaskColumnButton[] buttons) { }
    
    private void OnSourceUpdated(object sender, DataTransferEventArgs e)
    {
        if (sender is DockPanel panel && e.Source is TextBox textbox && e.Property == TextBox.TextProperty)
        {
            var buttons = panel?.Children.OfType<Button>().ToArray();
            // Passes an empty array when the panel has no buttons, so overrides never receive
            // null.
            SourceUpdated(textbox.Text, buttons ?? new Button[]{});
        }
    }

    protected virtual void SourceUpdated(string text, Button[] buttons)
    {
        
    }

    protected DynamicGridMaskColumn(DynamicGridColumn definition) : base(definition)
    {
    }
}
