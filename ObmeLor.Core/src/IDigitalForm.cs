using System;

namespace ObmeLor.Core;

/// <summary>
/// A form tied to entity type T.
/// </summary>
public interface IDigitalForm<T> : IDigitalForm
{
    /// <summary>
    /// Marked as an error, so code that uses it will not compile; Form replaces it.
    /// </summary>
    [Obsolete("Being Replaced with Form",true)]
    [ObsoleteProperty("Form")]
    QAFormLink QAForm { get; }
    DigitalFormLink Form { get; }
}

/// <summary>
/// Marks an entity type that digital forms can be attached to.
/// </summary>
public interface IDigitalForm
{
}
