/*
 * Row and cell styles for the dynamic grid, which bind the shared font and colour hooks of
 * DynamicGridStyle to WPF dependency properties. The row style targets the grid's row control and
 * the cell style targets any Control. Each style can start empty or be copied from another
 * IDynamicGridStyle.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObmeLor.DynamicGrid;

/// <summary>
///     Customisable-Style For Grid Rows
/// </summary>
public class
    DynamicGridRowStyle : DynamicGridStyle<Syncfusion.UI.Xaml.Grid.VirtualizingCellsControl>
{
    public DynamicGridRowStyle() : base()
    {
    }

    public DynamicGridRowStyle(IDynamicGridStyle source) : base(source)
    {
    }

    public override DependencyProperty FontSizeProperty => Control.FontSizeProperty;

    public override DependencyProperty FontStyleProperty => Control.FontStyleProperty;

    public override DependencyProperty FontWeightProperty => Control.FontWeightProperty;

    public override DependencyProperty BackgroundProperty => Control.BackgroundProperty;
    public override DependencyProperty ForegroundProperty => Control.ForegroundProperty;
}

public class DynamicGridCellStyle : DynamicGridStyle<Control>
{
    public DynamicGridCellStyle() : base()
    {
    }

    public DynamicGridCellStyle(IDynamicGridStyle source) : base(source)
    {
    }

    /// <summary>
    /// The cell style returns the same properties as the row style, so one set of settings applies
    /// the same way to either target.
    /// </summary>
    public override DependencyProperty FontSizeProperty => Control.FontSizeProperty;

    public override DependencyProperty FontStyleProperty => Control.FontStyleProperty;

    public override DependencyProperty FontWeightProperty => Control.FontWeightProperty;

    public override DependencyProperty BackgroundProperty => Control.BackgroundProperty;
    public override DependencyProperty ForegroundProperty => Control.ForegroundProperty;
}
