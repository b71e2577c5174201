/*
 * Groups stock movements by unit size and style, with a comparer that treats two groups as the
 * same key when those two values match, whatever their descriptions.
 */
using System;
using System.Collections.Generic;

namespace PRS.Avalonia;

public class StockMovementGroup(string unitsize, Guid styleid, string description)
{
    public string UnitSize { get; } = unitsize;
    public Guid StyleID { get; } = styleid;
    public string Description { get; private set; } = description;
}

public class StockMovementGroupEqualityComparer: IEqualityComparer<StockMovementGroup>
{
    /// <summary>
    /// Checks for the same reference, then for nulls, then for the same runtime type, then compares
    /// UnitSize by ordinal string equality and StyleID; e.g. ("Each", S, "Red") equals ("Each", S,
    /// "Blue").
    /// </summary>
    public bool Equals(StockMovementGroup? x, StockMovementGroup? y)
    {
        if (ReferenceEquals(x, y)) return true;
        if (ReferenceEquals(x, null)) return false;
        if (ReferenceEquals(y, null)) return false;
        if (x.GetType() != y.GetType()) return false;
        return string.Equals(x.UnitSize, y.UnitSize) && Equals(x.StyleID, y.StyleID);
    }

    /// <summary>
    /// Hashes the same two fields that Equals compares, so equal groups always produce equal hash
    /// codes.
    /// </summary>
    public int GetHashCode(StockMovementGroup obj)
    {
        return HashCode.Combine(obj.UnitSize, obj.StyleID);
    }
}
