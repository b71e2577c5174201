/*
 * Extension methods for BaseObject that copy objects, compare values, and read or write the
 * original-value list. Cloning walks each schema property from DatabaseSchema and copies it
 * through its getter and setter while the source's interceptor flag is raised. GetValues and
 * Compare work as a pair: a dictionary taken from GetValues can later be passed to Compare to list
 * the differences. The original-value helpers key OriginalValueList by the dotted property path
 * built from an expression, so the expression overloads and the string overloads reach the same
 * entries.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;

using ObmeLor.Core;

namespace ObmeLor.Core;

public static class BaseObjectExtensions
{
    public static T Clone<T>(this T obj) where T : BaseObject, new()
    {
        var _clone = new T();
        // the act of cloning itself causes the '_clone' object to load these columns for itself, so '_clone.LoadedColumns' essentially initially copies obj.LoadedColumns
        // Except we don't want to clone the _interceptor in this case>
        obj._disabledInterceptor = true;
        foreach (var prop in DatabaseSchema.Properties(obj.GetType()))
        {
            // Properties under a parent object that is currently null are skipped, so they are
            // never read through a missing parent.
            if (prop.Parent != null && prop.Parent.NullSafeGetter()(obj) == null)
                continue;
            prop.Setter()(_clone, prop.Getter()(obj));
        }
        obj._disabledInterceptor = false;
        return _clone;
    }

    public static BaseObject Clone(BaseObject obj)
    {
        // Works like the generic Clone, but the target type is taken from the object at run time,
        // so a subclass is copied as that subclass.
        BaseObject _clone = Activator.CreateInstance(obj.GetType()) as BaseObject;
        // the act of cloning itself causes the '_clone' object to load these columns for itself, so '_clone.LoadedColumns' essentially initially copies obj.LoadedColumns
        // Except we don't want to clone the _interceptor in this case>
        obj._disabledInterceptor = true;
        foreach (var prop in DatabaseSchema.Properties(obj.GetType()))
        {
            if (prop.Parent != null && prop.Parent.NullSafeGetter()(obj) == null)
                continue;
            prop.Setter()(_clone, prop.Getter()(obj));
        }
        obj._disabledInterceptor = false;
        return _clone;
    }

    public static bool HasChanged(this object? before, object? after)
    {
        // Null and the empty string are treated as equal, so null against "" counts as no change.
        if (before == null || before.Equals(""))
        {
            if (after == null || after.Equals(""))
                return false;
        }
        // Exactly one side being null counts as a change, and past this check both values are
        // non-null.
        if (before == null != (after == null))
            return true;

        // Values of different types always differ, so an int 5 against a long 5 returns true.
        if (!before!.GetType().Equals(after!.GetType()))
            return true;

        // String arrays are compared element by element rather than by reference.
        if (before is string[] && after is string[])
            return !(before as string[] ?? Array.Empty<string>()).SequenceEqual((after as string[]));

        return !before.Equals(after);
    }

    public static bool HasColumn<T>(this T sender, string column) where T: BaseObject
    {
        return sender.LoadedColumns.Contains(column);
    }

    public static bool HasColumn<T, TType>(this T sender, Expression<Func<T, TType>> column) where T:BaseObject
    {
        return sender.LoadedColumns.Contains(CoreUtils.GetFullPropertyName(column, "."));
    }

    public static bool HasOriginalValue<T>(this T sender, string propertyname) where T : BaseObject
    {
        return sender.OriginalValueList != null && sender.OriginalValueList.ContainsKey(propertyname);
    }

    public static TType? GetOriginalValue<T,TType>(this T sender, string propertyname) where T : BaseObject
    {
        if (sender.OriginalValueList != null && sender.OriginalValueList.ContainsKey(propertyname))
            return (TType?)CoreUtils.ChangeType(sender.OriginalValueList[propertyname], typeof(TType));
        return default(TType?);
    }

    /// <summary>
    /// With all set to false, only database columns that already have an original value recorded
    /// are returned. With all set to true, every database column is returned.
    /// </summary>
    public static Dictionary<string, object?> GetValues<T>(this T sender, bool all) where T : BaseObject
    {
        var result = new Dictionary<string, object?>();

        foreach (var prop in DatabaseSchema.Properties(sender.GetType()))
        {
            if (prop.IsDBColumn && (all || HasOriginalValue(sender, prop.Name)))
                result[prop.Name] = prop.Getter()(sender);
        }

        return result;
    }

    public static Dictionary<string,object?> GetOriginalValues<T>(this T sender) where T: BaseObject
    {
        var result = new Dictionary<string, object?>();

        foreach (var prop in DatabaseSchema.Properties(sender.GetType()))
        {
            // Only database columns present in OriginalValueList are copied, and the stored
            // original is taken rather than the current value.
            if (prop.IsDBColumn && sender.OriginalValueList.TryGetValue(prop.Name, out var value))
            {
                result[prop.Name] = value;
            }
        }

        return result;
    }

    public static BaseObjectSnapshot<T> TakeSnapshot<T>(this T obj) where T : BaseObject
    {
        return new BaseObjectSnapshot<T>(obj);
    }
        
    /// <summary>
    /// Every current database column is checked against original: a key missing from original is
    /// reported, and keys found only in original are ignored. For example, Code now null but "A"
    /// before gives "[Code] has changed from [A] to []".
    /// </summary>
    public static List<string> Compare<T>(this T sender, Dictionary<string, object?> original) where T: BaseObject
    {
        var list = new List<string>();
        var current = GetValues(sender, true);
        foreach (var key in current.Keys)
        {
            if (original.ContainsKey(key))
            {
                if (current[key] == null)
                {
                    if (original[key] != null)
                        list.Add($"[{key}] has changed from [{original[key]}] to [{current[key]}]");
                }
                else if (!current[key]!.Equals(original[key]))
                    list.Add($"[{key}] has changed from [{original[key]}] to [{current[key]}]");
            }
            else
                list.Add($"[{key}] not present in previous dictionary!");
        }
        return list;
    }

    /// <summary>
    /// Returns false with a default result unless an original value is recorded for the property.
    /// When one is recorded, the original flag picks either the stored original or the current
    /// value, and the current value is read by compiling the expression.
    /// </summary>
    public static bool GetValue<T, TType>(this T sender, Expression<Func<T, TType>> property, bool original, out TType? result) where T : BaseObject
    {
        if (sender.HasOriginalValue<T,TType>(property))
        {
            if (original)
                result = sender.GetOriginalValue<T,TType>(property);
            else
            {
                Func<T, TType?> getter = property.Compile();
                result = getter(sender);
            }
            return true;
        }
        result = default(TType?);
        return false;
    }

    /// <summary>
    /// Writes straight into OriginalValueList under the given name, replacing any earlier entry.
    /// </summary>
    public static void SetOriginalValue<T, TType>(this T sender, string propertyname, TType? value)
        where T : BaseObject
    {
        sender.OriginalValueList[propertyname] = value;
    }       
        
    public static bool HasOriginalValue<T, TType>(this T sender, Expression<Func<T, TType?>> property) where T: BaseObject
    {
        var name = CoreUtils.GetFullPropertyName(property, ".");
        return !string.IsNullOrWhiteSpace(name) && sender.OriginalValueList != null && sender.OriginalValueList.ContainsKey(name);
    }
    /// <summary>
    /// An empty property path or a missing OriginalValueList yields defaultValue and false. A
    /// stored original is converted to TType with CoreUtils.ChangeType.
    /// </summary>
    public static bool TryGetOriginalValue<T, TType>(this T sender, Expression<Func<T, TType?>> property, TType? defaultValue, [NotNullWhen(true)] out TType? value) where T : BaseObject
    {
        var name = CoreUtils.GetFullPropertyName(property, ".");
        if(CoreUtils.IsNullOrWhiteSpace(name) || sender.OriginalValueList is null)
        {
            value = defaultValue;
            return false;
        }
        if (sender.OriginalValueList.TryGetValue(name, out var original))
        {
            value = CoreUtils.ChangeType<TType?>(original);
            return true;
        }
        value = defaultValue;
        return false;
    }
    public static bool TryGetOriginalValue<T, TType>(this T sender, Expression<Func<T, TType?>> property, [NotNullWhen(true)] out TType? value) where T : BaseObject
    {
        return sender.TryGetOriginalValue(property, default, out value);
    }
    /// <summary>
    /// Returns default when no original is recorded, so a missing value and a stored default look
    /// the same to the caller.
    /// </summary>
    public static TType? GetOriginalValue<T,TType>(this T sender, Expression<Func<T, TType?>> property) where T : BaseObject
    {
        TryGetOriginalValue<T,TType>(sender, property, out var value);
        return value;
    }
    public static TType GetOriginalValue<T, TType>(this T sender, Expression<Func<T, TType?>> property, TType defaultValue) where T : BaseObject
    {
        TryGetOriginalValue<T, TType>(sender, property, defaultValue, out var value);
        return value;
    }

    /// <summary>
    /// Keys the value by the dotted property path, so a later read through either the expression
    /// overload or the string overload finds it.
    /// </summary>
    public static void SetOriginalValue<T, TType>(this T sender, Expression<Func<T, TType?>> property, TType value) where T : BaseObject
    {
        var name = CoreUtils.GetFullPropertyName(property, ".");
        sender.OriginalValueList[name] = value;
    }
}
