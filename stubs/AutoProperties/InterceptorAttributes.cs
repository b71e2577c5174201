// Stands in for AutoProperties.Fody's attributes (not served). The weaver in stubs/AutoProperties.Fody
// routes the auto-properties of subclasses through the methods marked with them.
using System;

namespace AutoProperties;

/// <summary>Marks the method that every woven auto-property getter calls: T GetValue&lt;T&gt;(Type, ref T field, string name).</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class GetInterceptorAttribute : Attribute
{
}

/// <summary>Marks the method that every woven auto-property setter calls: void SetValue&lt;T&gt;(Type, ref T field, string name, T value).</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class SetInterceptorAttribute : Attribute
{
}
