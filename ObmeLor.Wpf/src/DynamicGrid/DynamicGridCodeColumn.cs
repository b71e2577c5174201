/*
 * Builds the display and edit cell templates for a code column in both a flat grid and a tree
 * grid. Each Configure overload passes its own mapping name into the same two template builders:
 * MappingName for the flat grid and TreeMappingName for the tree. Both grid kinds therefore show
 * the same label and edit through the same upper-casing text box.
 */
using System;
using ObmeLor.Core;
using ObmeLor.WPF;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.TreeGrid;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ObmeLor.DynamicGrid;

public class DynamicGridCodeColumn : DynamicGridEditorColumn<CodeEditor, GridTemplateColumn, TreeGridTemplateColumn>
{

    protected override void Configure(GridTemplateColumn column, CodeEditor editor)
    {
        column.CellTemplate = CreateCellTemplate(editor, this.MappingName);
        column.EditTemplate = CreateEditTemplate(editor, column, this.MappingName);
    }
    
    protected override void Configure(TreeGridTemplateColumn column, CodeEditor editor)
    {

        column.CellTemplate = CreateCellTemplate(editor, this.TreeMappingName);
        column.EditTemplate = CreateEditTemplate(editor, column, this.TreeMappingName);

    }

    /// <summary>
    /// The cell shows the bound value in a label. Its horizontal and vertical content alignment are
    /// read from the editor each time the template creates a label.
    /// </summary>
    private DataTemplate CreateCellTemplate(CodeEditor editor, string mapping)
    {
        return TemplateGenerator.CreateDataTemplate(
                () =>
                {

                    var label = new Label();

                    label.HorizontalContentAlignment = GetHorizontalAlignment(editor);
                    label.VerticalContentAlignment = GetVerticalAlignment(editor);

                    var binding = new Binding
                    {
                        Path = new PropertyPath(mapping)
                    };

                    label.SetBinding(Label.ContentProperty, binding);

                    return label;

                }
                );
    }

    /// <summary>
    /// The column is taken as GridColumnBase so flat and tree columns share this builder. Only its
    /// TextAlignment is read, and it is read when each text box is created.
    /// </summary>
    private DataTemplate CreateEditTemplate(CodeEditor editor, GridColumnBase column, string mapping)
    {
    return TemplateGenerator.CreateDataTemplate(
            () =>
            {
                var textbox = new TextBox();
                
                // Typed letters are converted to capitals before they reach the binding, so codes
                // are stored upper-case.
                textbox.CharacterCasing = CharacterCasing.Upper;
                textbox.TextAlignment = column.TextAlignment;
                textbox.SetBinding(TextBox.TextProperty, new Binding { Path = new PropertyPath(mapping) });
                textbox.SetValue(Grid.ColumnSpanProperty, 2);
                textbox.Padding = new Thickness(2, 0, 0, 0);
                textbox.VerticalContentAlignment = VerticalAlignment.Center;
                // Any typed character sets Tag to true, so text changes caused by the user's own
                // typing never trigger the select-all below.
                textbox.PreviewTextInput += (sender,args)=>
                {
                    textbox.Tag = true;
                };
                // Text changes that arrive while Tag is exactly false get the whole text selected,
                // so the next keystroke replaces it; Tag starts false, so the first text is.
                textbox.Tag = false;
                textbox.TextChanged += (sender, args) =>
                {
                    if (Object.Equals(textbox.Tag, false))
                    {
                        textbox.SelectAll();
                        textbox.Tag = true;
                    }
                };
                
                // Marks the text box as the element to focus when the edit template is shown.
                textbox.SetValue(FocusManagerHelper.FocusedElementProperty, true);
                    
                return textbox;
            }
            );
    }
    
    public DynamicGridCodeColumn(DynamicGridColumn definition) : base(definition)
    {
    }
    
}
