/*
 * Result holds either a value or an error, tagged by a status set in the constructor. Get and
 * GetOk copy out the stored fields and return whether the status is Ok. MapOk applies a function
 * to the value and passes an error through unchanged. The implicit conversions let an OkResult or
 * ErrorResult be used wherever a Result is expected.
 */
using System;
using System.Diagnostics.CodeAnalysis; // for NotNullWhen and MaybeNull

namespace ObmeLor.Core;

public class Result<T, E>
{
    private T _value;

    private E? _error;

    private Status _status;

    public Result(T value)
    {
        _value = value;
        _error = default;
        _status = Status.Ok;
    }

    public Result(E error)
    {
        // In the error case the value field holds default, and Get still copies it out, so check
        // the returned bool before using it.
        _value = default!;
        _error = error;
        _status = Status.Error;
    }

    public bool IsOK => _status == Status.Ok;

    public enum Status
    {
        Ok,
        Error
    }

    public static implicit operator Result<T, E>(OkResult<T> r)
    {
        return new Result<T, E>(r.Value);
    }

    public static implicit operator Result<T, E>(ErrorResult<E> r)
    {
        return new Result<T, E>(r.Error);
    }

    public bool Get([NotNullWhen(true)][MaybeNull] out T? value, [NotNullWhen(false)][MaybeNull] out E? error)
    {
        value = _value;
        error = _error;
        return IsOK;
    }

    public bool GetOk([NotNullWhen(true)][MaybeNull] out T? value)
    {
        value = _value;
        return IsOK;
    }

    /// <summary>
    /// The casts convert the Result.Ok and Result.Error results into Result&lt;U, E&gt; through the
    /// implicit operators. On error, mapFunc is never called.
    /// </summary>
    public Result<U, E> MapOk<U>(Func<T, U> mapFunc) =>
        IsOK switch
        {
            true => (Result<U, E>)Result.Ok<U>(mapFunc(_value)),
            false => (Result<U, E>)Result.Error<E>(_error!)
        };
}
