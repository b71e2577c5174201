/*
 * Shows a colour value as a small image: through a GridImageColumn in the flat grid and an image
 * template in the tree grid. Both size the image from the column width and the row height. Each
 * dimension is raised to at least 25 and then reduced by 8, so the image is never smaller than 17
 * by 17. The row height is taken in UpdateUIComponent.
 */
using Syncfusion.UI.Xaml.Grid;

using System;
using System.Linq;
using ObmeLor.Core;
using ObmeLor.WPF;
using Syncfusion.UI.Xaml.Editors;
using Syncfusion.UI.Xaml.ScrollAxis;
using Syncfusion.UI.Xaml.TreeGrid;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ObmeLor.DynamicGrid;

public class DynamicGridColorColumn : DynamicGridEditorColumn<ColorEditor, GridImageColumn, TreeGridTemplateColumn>
{
    /// <summary>
    /// Fixed in the constructor as the definition width, with a minimum of 25.
    /// </summary>
    private readonly int _width;
    protected override void UpdateBinding(GridImageColumn column)
    {
        column.ValueBinding = GetBinding(this.MappingName);
    }

    /// <summary>
    /// Each call makes a new converter sized from the current fields. For example, width 100 and
    /// height 25 give a 92 by 17 image.
    /// </summary>
    private Binding GetBinding(string mapping)
    {
        return new Binding
        {
            Path = new PropertyPath(mapping),
            Converter = new StringToColorImageConverter(Math.Max(25, _width) - 8, Math.Max(25, _height) - 8)
        };
    }
        
    protected override void Configure(GridImageColumn column, ColorEditor editor)
    {
        column.ImageHeight = Math.Max(25, _height) - 8;
        column.ImageWidth = Math.Max(25, _width) - 8;
        column.Padding = new Thickness(4);
    }

    /// <summary>
    /// Starts at 25 and is replaced by the row height, with a minimum of 25, in UpdateUIComponent.
    /// The tree template reads it each time it creates an image.
    /// </summary>
    private int _height = 25;
    
    protected override void Configure(TreeGridTemplateColumn column, ColorEditor editor)
    {
        var converter = new StringToColorImageConverter(Math.Max(25, _width) - 8, Math.Max(25, _height) - 8);
        column.Padding = new Thickness(4);
        
        column.CellTemplate = TemplateGenerator.CreateDataTemplate(() =>
        {
            var image = new Image
                        {
                            Height = Math.Max(25, _height) - 8, Width = Math.Max(25, _width) - 8,
                        };
            image.SetBinding(Image.SourceProperty, GetBinding(this.TreeMappingName));
            return image;
        });
    }

    public override bool Filtered => false;

    public override bool VariableWidth => false;

    public override void UpdateUIComponent(IDynamicGridGridUIComponent component)
    {
        base.UpdateUIComponent(component);
        _height = Math.Max(25, component.RowHeight);
    }

    public DynamicGridColorColumn(DynamicGridColumn definition) : base(definition)
    {
        _width = Math.Max(25, definition.Width);
    }
}
