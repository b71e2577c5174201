/*
 * Template column for unique codes: cells show the bound value in a label aligned like the column,
 * and editing uses an upper-casing text box bound to the same path. The tree-grid overload binds
 * to TreeMappingName and the flat grid to MappingName. In the editor, a Tag flag makes the first
 * text change that arrives without typing, normally the bound value, select the whole text so
 * typing replaces it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ObmeLor.Core;
using ObmeLor.WPF;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.TreeGrid;
namespace ObmeLor.DynamicGrid
{
    public class DynamicGridUniqueCodeColumn : DynamicGridEditorColumn<UniqueCodeEditor, GridTemplateColumn, TreeGridTemplateColumn>
    {

        private (DataTemplate? editTemplate, DataTemplate? displayTemplate) GetTemplates(GridColumnBase column, UniqueCodeEditor editor, string mapping)
        {


            var displayTemplate = TemplateGenerator.CreateDataTemplate(() =>
            {
                
                var content = new Label();
                
                // Left and Right map directly; any other alignment, such as Center or Justify,
                // stretches the content.
                content.HorizontalContentAlignment = column.TextAlignment  == TextAlignment.Left ? HorizontalAlignment.Left 
                    : column.TextAlignment == TextAlignment.Right ?  HorizontalAlignment.Right :  
                        HorizontalAlignment.Stretch;
                var binding = new Binding
                {
                    Path = new PropertyPath(mapping)
                };
                content.SetBinding(ContentControl.ContentProperty, binding);
                return content;
            });
            
            var editTemplate = TemplateGenerator.CreateDataTemplate(() =>
            {
                
                var textbox = new TextBox
                {
                    CharacterCasing = CharacterCasing.Upper,
                    TextAlignment = column.TextAlignment,
                    Tag = false
                };
                textbox.SetBinding(TextBox.TextProperty, new Binding
                {
                    Path = new PropertyPath(mapping)
                });
                
                // Spans two columns when the text box sits in a parent Grid.
                textbox.SetValue(Grid.ColumnSpanProperty, 2);

                textbox.Padding = new Thickness(2, 0, 0, 0);

                textbox.VerticalContentAlignment = VerticalAlignment.Center;
                
                // Tag starts as false; typed input sets it to true before the text changes, so
                // SelectAll runs at most once and only for a change that came without typing.
                textbox.PreviewTextInput += (_, _) => textbox.Tag = true;
                textbox.TextChanged += (_, _) =>
                {
                    if (Equals(textbox.Tag, false))
                    {
                        textbox.SelectAll();
                        textbox.Tag = true;
                    }
                };
        
                textbox.SetValue(FocusManagerHelper.FocusedElementProperty, true);
        
                return textbox;

            });

            // The first element holds the display template and the second the edit template,
            // matching how both Configure overloads deconstruct it.
            return (displayTemplate, editTemplate);

        }
        protected override void Configure(TreeGridTemplateColumn column, UniqueCodeEditor editor)
        {
            var (display, edit) = GetTemplates(column, editor, TreeMappingName);
            column.CellTemplate = display;
            column.EditTemplate = edit;
        }

        protected override void Configure(GridTemplateColumn column, UniqueCodeEditor editor)
        {
            var (display, edit) = GetTemplates(column, editor, MappingName);
            column.CellTemplate = display;
            column.EditTemplate = edit;
        }

        public DynamicGridUniqueCodeColumn(DynamicGridColumn definition) : base(definition)
        {

        }
    }
}
