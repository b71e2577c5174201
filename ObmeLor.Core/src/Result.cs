using System;
using System.Diagnostics.CodeAnalysis;

namespace ObmeLor.Core;

/// <summary>
/// Success result without a value to be returned
/// </summary>
public class OkResult
{
}

/// <summary>
/// Sucess result with a value to be returned
/// </summary>
/// <typeparam name="T"></typeparam>
public class OkResult<T>
{
    public T Value;

    public OkResult(T value)
    {
        Value = value;
    }
}

/// <summary>
/// Error result 
/// </summary>
/// <typeparam name="E"></typeparam>
public class ErrorResult<E>
{
    public E Error;

    public ErrorResult(E error)
    {
        Error = error;
    }
}

/// <summary>
/// Static class for return <see cref="OkResult"/> and <see cref="ErrorResult{E}"/>.
/// <code>
/// // Error result of type &lt;string&gt;
/// Result.Error("Generic Error")
/// 
/// // Good result with no value
/// Result.Ok()
/// 
/// // Good result with a value
/// Result.Ok("Success Result")
/// </code>
/// </summary>
public static class Result
{
    /// <summary>
    /// Return an ok result
    /// </summary>
    public static OkResult Ok()
    {
        return new OkResult();
    }

    /// <summary>
    /// Return an error of type &lt;<typeparamref name="E"/>&gt;
    /// <code>Result.Error("error string")</code>
    /// </summary>
    public static ErrorResult<E> Error<E>(E error)
    {
        return new ErrorResult<E>(error);
    }

    /// <summary>
    /// Return an ok result of type &lt;<typeparamref name="T"/>&gt;
    /// <code>Result.Ok(400);</code>
    /// </summary>
    public static OkResult<T> Ok<T>(T value)
    {
        return new OkResult<T>(value);
    }

    /// <summary>
    /// Flatten a nested result if the conversion is valid
    /// </summary>
    public static Result<E> Flatten<E>(this Result<Result<E>, E> result)
    {
        // If the outer result is ok, the inner result is returned as it is; an outer error is
        // carried through.
        if (result.Get(out var ok, out var err))
            return ok;

        return Result.Error(err);
    }

    /// <summary>
    /// Flatten a nested result if the conversion is valid
    /// </summary>
    public static Result<T, E> Flatten<T, E>(this Result<Result<T, E>, E> result)
    {
        if (result.Get(out var ok, out var err))
            return ok;

        return Result.Error(err);
    }
}

/// <summary>
/// A result object with a unit error value
/// </summary>
/// <typeparam name="E">Error value</typeparam>
public class Result<E>
{
    /// <summary>
    /// Holds default for an ok result; it is read only when the status is Error.
    /// </summary>
    private E? _error;
    private Status _status;

    /// <summary>
    /// Initialise an ok result
    /// </summary>
    public Result()
    {
        _error = default;
        _status = Status.Ok;
    }

    /// <summary>
    /// Initialised an error result with an error
    /// </summary>
    /// <param name="error"></param>
    public Result(E error)
    {
        _error = error;
        _status = Status.Error;
    }

    /// <summary>
    /// The ok and error marker types convert implicitly, so a method can return Result.Ok() or
    /// Result.Error(e) directly.
    /// </summary>
    public static implicit operator Result<E>(OkResult r)
    {
        return new Result<E>();
    }

    public static implicit operator Result<E>(ErrorResult<E> r)
    {
        return new Result<E>(r.Error);
    }

    /// <summary>
    /// Get the error if status is &lt;<see cref="Status.Error"/>&gt;
    /// </summary>
    /// <param name="error"></param>
    /// <returns>true if status is ok</returns>
    public bool Get([NotNullWhen(false), MaybeNull] out E error)
    {
        // The error is always written, even when the result is ok, so callers should check the
        // return value first.
        error = _error!;
        return _status == Status.Ok;
    }

    /// <summary>
    /// Map a status to another result
    /// </summary>
    public Result<U, E> MapOk<U>(Func<U> mapFunc)
    {
        // mapFunc is called only on success; an error passes through unchanged with the new
        // success type.
        if (_status == Status.Ok)
            return Result.Ok(mapFunc());

        return Result.Error(_error!);
    }

    /// <summary>
    /// Map a status to another result
    /// </summary>
    public Result<E> MapOk(Action mapFunc)
    {
        if (_status == Status.Ok)
        {
            mapFunc();
            return Result.Ok();
        }

        return Result.Error(_error!);
    }

    public enum Status
    {
        Ok, Error
    }
}
