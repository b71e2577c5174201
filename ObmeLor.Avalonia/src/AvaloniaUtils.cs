/*
 * Extension helpers for laying out and styling Avalonia controls, centred on Grid. The row and
 * column readers climb the logical tree from a possibly deeply nested element until they reach the
 * given grid. They then read the attached value from whichever ancestor is the grid's direct
 * child, returning -1 if the grid is never reached or that child is not a Control. The placement
 * and definition helpers return the grid or the new definition, so layout code can be chained or
 * adjusted further.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;

namespace ObmeLor.Avalonia;

public static class AvaloniaUtils
{
    public static int GetRow(this Grid grid, ILogical dependencyObject)
    {
        // Starting from the parent means passing the grid itself yields -1, never its own row.
        ILogical? parent = dependencyObject.GetLogicalParent();
        while (true)
        {

            // Reaching the root without meeting the grid means the element is not inside it.
            if (parent == null) return -1;
            if (parent == grid)
            {
                // At this point dependencyObject is the grid's immediate logical child, which
                // carries the attached Row; e.g. a TextBlock inside a Border placed in row 2
                // returns 2.
                if (dependencyObject is not Control c)
                    return -1;
                return Grid.GetRow(c);
            }

            dependencyObject = parent;
            parent = dependencyObject.GetLogicalParent();
        }
    }

    /// <summary>
    /// Same upward walk as GetRow, reading the span instead of the index.
    /// </summary>
    public static int GetRowSpan(this Grid grid, ILogical dependencyObject)
    {
        ILogical? parent = dependencyObject.GetLogicalParent();
        while (true)
        {
            if (parent == null) return -1;
            if (parent == grid)
            {
                if (dependencyObject is not Control c)
                    return -1;
                return Grid.GetRowSpan(c);
            }
            dependencyObject = parent;
            parent = dependencyObject.GetLogicalParent();
        }
    }
    public static int GetColumn(this Grid grid, ILogical dependencyObject)
    {
        ILogical? parent = dependencyObject.GetLogicalParent();
        while (true)
        {
            if (parent == null) return -1;
            if (parent == grid)
            {
                if (dependencyObject is not Control c)
                    return -1;
                return Grid.GetColumn(c);
            }

            dependencyObject = parent;
            parent = dependencyObject.GetLogicalParent();
        }
    }

    public static int GetColumnSpan(this Grid grid, ILogical dependencyObject)
    {
        ILogical? parent = dependencyObject.GetLogicalParent();
        while (true)
        {
            if (parent == null) return -1;
            if (parent == grid)
            {
                if (dependencyObject is not Control c)
                    return -1;
                return Grid.GetColumnSpan(c);
            }

            dependencyObject = parent;
            parent = dependencyObject.GetLogicalParent();
        }
    }

    /// <summary>
    /// Spans are clamped so 0 or negative become 1, while row and column are stored unchecked.
    /// </summary>
    public static void SetGridPosition(this AvaloniaObject element, int row, int column, int rowspan = 1, int colspan = 1)
    {
        element.SetValue(Grid.ColumnProperty, column);
        element.SetValue(Grid.ColumnSpanProperty, Math.Max(1, colspan));
        element.SetValue(Grid.RowProperty, row);
        element.SetValue(Grid.RowSpanProperty, Math.Max(1, rowspan));
    }
    
    /// <summary>
    /// Position is set before the child joins the grid, and the grid is returned so several
    /// AddChild calls can be chained.
    /// </summary>
    public static Grid AddChild(this Grid grid, Control element, int row, int column, int rowSpan = 1, int colSpan = 1)
    {
        element.SetGridPosition(row, column, rowSpan, colSpan);
        grid.Children.Add(element);
        return grid;
    }


    /// <summary>
    /// With the defaults, Star gives the column one proportional share of the remaining width.
    /// </summary>
    public static ColumnDefinition AddColumn(this Grid grid, GridUnitType type, double value = 1.0)
    {
        var col = new ColumnDefinition()
        {
            Width = new GridLength(value, type)
        };
        grid.ColumnDefinitions.Add(col);
        return col;
    }

    /// <summary>
    /// GridLength built from just a value is a fixed pixel size.
    /// </summary>
    public static ColumnDefinition AddColumn(this Grid grid, double value)
    {
        var col = new ColumnDefinition()
        {
            Width = new GridLength(value)
        };
        grid.ColumnDefinitions.Add(col);
        return col;
    }

    public static RowDefinition AddRow(this Grid grid, GridUnitType type, double value = 1.0)
    {
        var col = new RowDefinition()
        {
            Height = new GridLength(value, type)
        };
        grid.RowDefinitions.Add(col);
        return col;
    }
    public static RowDefinition AddRow(this Grid grid, double value)
    {
        var col = new RowDefinition()
        {
            Height = new GridLength(value)
        };
        grid.RowDefinitions.Add(col);
        return col;
    }

    /// <summary>
    /// Returns true for any visual ancestor, not only the direct parent; an element is not treated
    /// as its own parent.
    /// </summary>
    public static bool HasParent(this Visual visual, Visual parent)
    {
        Visual? v = visual.GetVisualParent();
        while (true)
        {
            if (v is null)
                return false;
            if (v == parent)
                return true;

            visual = v;
            v = visual.GetVisualParent();
        }
    }

    public static T WithClass<T>(this T element, string className) where T : StyledElement
    {
        element.Classes.Add(className);
        return element;
    }
    public static T WithClasses<T>(this T element, params string[] classes) where T : StyledElement
    {
        element.Classes.AddRange(classes);
        return element;
    }
    
    public static global::Avalonia.Media.Color GetForegroundColor(this global::Avalonia.Media.Color c, int threshold = 130)
    {
        // Weighted brightness of the colour, alpha ignored: pure red gives sqrt(0.299·255²) ≈ 139,
        // at least 130, so Black; pure blue gives about 86, so White.
        if ((int)Math.Sqrt((c.R * c.R * .299) + (c.G * c.G * .587) + (c.B * c.B * .114)) < threshold)
            return global::Avalonia.Media.Colors.White;
        return global::Avalonia.Media.Colors.Black;
    }
}
