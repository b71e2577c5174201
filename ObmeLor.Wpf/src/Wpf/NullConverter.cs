/*
 * An identity converter that returns its input unchanged, for any type T.
 */
using System;
using System.Windows;

namespace ObmeLor.WPF;

public class NullConverter<T> : AbstractConverter<T,T>
{
    public override T Convert(T value)
    {
        return value;
    }
}
