/*
 * Declares an internal, sealed marker attribute with no members in the Microsoft.CodeAnalysis
 * namespace, with nullable annotations enabled and several style and analyzer warnings suppressed
 * for the file.
 */
#nullable enable

#pragma warning disable IDE0161
#pragma warning disable SA1519
#pragma warning disable SA1649
#pragma warning disable CA1812

#pragma warning disable IDE1006 // Naming Styles
#pragma warning disable IDE0130 // Namespace is used to reflect folder structure

namespace Microsoft.CodeAnalysis;

/// <summary>
/// Assemblies, modules, parameters and return values are not valid targets for this attribute.
/// </summary>
[global::System.AttributeUsage(
    global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method | global::System.AttributeTargets.Property | global::System.AttributeTargets.Field | global::System.AttributeTargets.Event | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate)]
internal sealed class EmbeddedAttribute : global::System.Attribute;
