using System.Diagnostics.CodeAnalysis;
using DeviceId;
using ObmeLor.DeviceIdentifier;

namespace ObmeLor.Core;

/// <summary>
/// Marks an entity as participating in Licensing
/// </summary>
/// <typeparam name="T"></typeparam>
public interface ILicense<T> where T: LicenseToken
{
}

/// <summary>
/// The class that represents whether the Entity uses the license
/// </summary>
/// <example>
/// Long-form example of usage:
/// <code>
/// public class ExampleLicense : LicenseToken {}
/// 
/// [Caption("Example License Type")]
/// public class Otherium : LicenseToken {}
/// 
/// public class Example1 : Entity, ILicense&lt;ExampleLicense&gt; {}
/// 
/// public class Example2 : Entity, ILicense&lt;Otherium&gt; {}
/// </code>
/// </example>
public abstract class LicenseToken
{
}

/// <summary>
/// Baseline token that core entities are licensed under.
/// </summary>
[Caption("Core Functionality")]
public class CoreLicense : LicenseToken
{
}

/// <summary>
/// Token that marks entities belonging to the digital forms feature.
/// </summary>
[Caption("Digital Forms")]
public class DigitalFormsLicense : LicenseToken
{
}
