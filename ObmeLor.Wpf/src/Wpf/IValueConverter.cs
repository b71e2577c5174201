using System.Windows.Data;

namespace ObmeLor.WPF;

/// <summary>
/// A value converter from TIn to TOut.
/// </summary>
public interface IValueConverter<TIn, TOut> : IValueConverter
{
}
