using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ObmeLor.Core;

/// <summary>
/// The shorter accessor forms that hand-written properties call. Each forwards to the
/// [GetInterceptor]/[SetInterceptor] pair, so sub-objects are created and linked as for woven
/// auto-properties; a field may also be named by an expression such as () => FNumber. The SetValue
/// forms return whether the value changed, or, where the field comes first, the value now stored,
/// or, where the value comes first, the value before; they leave the change notification to the
/// property. A property without a backing field keeps its value here under its name. An omitted
/// name is the calling property's; the trailing nameFromCaller and returnsBefore parameters only
/// keep forms apart when the values are strings, where (name, ref field, value) is taken.
/// </summary>
public abstract partial class BaseObject
{
    private Dictionary<string, object?>? _values;

    protected T? GetValue<T>(ref T? field, [CallerMemberName] string name = "") => GetValue(typeof(T), ref field, name);

    protected T? GetValue<T>(string name, ref T? field) => GetValue(typeof(T), ref field, name);

    protected T? GetValue<T>([CallerMemberName] string name = "")
    {
        var field = GetStoredValue<T>(name);
        var result = GetValue(typeof(T), ref field, name);
        (_values ??= new())[name] = field;
        return result;
    }

    protected T? SetValue<T>(ref T? field, T? value, [CallerMemberName] string name = "", bool nameFromCaller = true)
        => SetValue(ref field, name, value);

    protected T? SetValue<T>(ref T? field, string name, T? value)
    {
        StoreValue(typeof(T), ref field, name, value);
        return field;
    }

    protected bool SetValue<T>(string name, ref T? field, T? value) => StoreValue(typeof(T), ref field, name, value);

    protected bool SetValue<T>(Type propertyType, ref T? field, T? value, [CallerMemberName] string name = "", bool nameFromCaller = true)
        => StoreValue(propertyType, ref field, name, value);

    protected T? SetValue<T>(T? value, ref T? field, string name, bool returnsBefore = true)
    {
        var before = field;
        StoreValue(typeof(T), ref field, name, value);
        return before;
    }

    protected bool SetValue<T>(string name, T? value)
    {
        var field = GetStoredValue<T>(name);
        var changed = StoreValue(typeof(T), ref field, name, value);
        (_values ??= new())[name] = field;
        return changed;
    }

    protected bool SetValue<T>(T? value, [CallerMemberName] string name = "", bool nameFromCaller = true) => SetValue(name, value);

    protected T? GetValue<T>(Expression<Func<T>> member, [CallerMemberName] string name = "")
    {
        if (member.Body is not MemberExpression { Member: FieldInfo info })
            return GetValue<T>(name);
        var field = (T?)info.GetValue(this);
        var result = GetValue(typeof(T), ref field, name);
        info.SetValue(this, field);
        return result;
    }

    protected bool SetValue<T>(T? value, Expression<Func<T>> member, [CallerMemberName] string name = "")
    {
        if (member.Body is not MemberExpression { Member: FieldInfo info })
            return SetValue(name, value);
        var field = (T?)info.GetValue(this);
        var changed = StoreValue(typeof(T), ref field, name, value);
        info.SetValue(this, field);
        return changed;
    }

    /// <summary>
    /// Unlike the other forms, this one raises the change itself: no property that calls it does.
    /// </summary>
    protected bool SetValue<T>(Expression<Func<T>> member, T? value, [CallerMemberName] string name = "")
    {
        var before = GetValue(member, name);
        if (!SetValue(value, member, name))
            return false;
        OnPropertyChanged(name, before, value);
        return true;
    }

    protected T? Get<T>([CallerMemberName] string name = "") => GetValue<T>(name);

    /// <summary>
    /// Set and SetAndNotify raise the change themselves, as no property that calls them does;
    /// FirePropertyChanged is another name for OnPropertyChanged.
    /// </summary>
    protected bool Set<T>(T? value, [CallerMemberName] string name = "")
    {
        var before = GetStoredValue<T>(name);
        if (!SetValue(name, value))
            return false;
        OnPropertyChanged(name, before, value);
        return true;
    }

    protected bool SetAndNotify<T>(ref T? field, T? value, Expression<Func<T>> property)
    {
        var name = ((MemberExpression)property.Body).Member.Name;
        var before = field;
        if (!StoreValue(typeof(T), ref field, name, value))
            return false;
        OnPropertyChanged(name, before, value);
        return true;
    }

    protected void FirePropertyChanged(string name, object? before, object? after) => OnPropertyChanged(name, before, after);

    private T? GetStoredValue<T>(string name) =>
        _values != null && _values.TryGetValue(name, out var value) && value is T stored ? stored : default;

    private bool StoreValue<T>(Type propertyType, ref T? field, string name, T? value)
    {
        if (Equals(field, value))
            return false;
        SetValue(propertyType, ref field, name, value);
        return true;
    }
}
