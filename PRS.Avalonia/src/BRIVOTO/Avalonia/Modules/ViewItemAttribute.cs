using System;

namespace BRIVOTO.Avalonia.Modules;

/// <summary>
/// Names the route a view model is known by; T is the kind of view model it marks.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class ViewItemAttribute<T> : Attribute
{
    public string? Route { get; set; }
}
