/*
 * Factory helpers build a Columns<T> preloaded according to ColumnTypeFlags. The set is made
 * either for a compile-time T or for a runtime Type, in which case reflection calls the
 * Columns<T>(flags) constructor. The named shortcuts only choose the flag passed.
 */
using System.Linq.Expressions;

namespace ObmeLor.Core;

public static class Columns
{
    public static IColumns Create<T>(Type concrete, ColumnTypeFlags flags = ColumnTypeFlags.None)
    {
        // Columns of concrete are built only when concrete is assignable to T; for example,
        // Create<Entity>(typeof(string)) throws.
        if (!typeof(T).IsAssignableFrom(concrete))
        {
            throw new Exception($"Columns: {concrete.EntityName()} does not implement {typeof(T).EntityName()}");
        }
        
        return Activator.CreateInstance(typeof(Columns<>).MakeGenericType(concrete), new object[] { flags }) as IColumns;
    }
    
    public static IColumns Create(Type concrete, ColumnTypeFlags flags = ColumnTypeFlags.None)
    {
        return Activator.CreateInstance(typeof(Columns<>).MakeGenericType(concrete), new object[] { flags }) as IColumns;
    }

    public static IColumns None(Type T) => Create(T, ColumnTypeFlags.None);
    public static IColumns Required(Type T) => Create(T, ColumnTypeFlags.Required);
    public static IColumns Local(Type T) => Create(T, ColumnTypeFlags.Local);
    public static IColumns All(Type T) => Create(T, ColumnTypeFlags.All);

    public static Columns<T> None<T>() => new Columns<T>(ColumnTypeFlags.None);
    public static Columns<T> Required<T>() => new Columns<T>(ColumnTypeFlags.Required);

    /// <summary>The required columns and the given ones.</summary>
    public static Columns<T> Required<T>(params Expression<Func<T, object>>[] columns)
    {
        // Required columns come first, and Add skips names already present, so an expression
        // naming a required property is not duplicated.
        var result = Required<T>();
        foreach (var column in columns)
            result.Add(column);
        return result;
    }
    public static Columns<T> Local<T>() => new Columns<T>(ColumnTypeFlags.Local);
    public static Columns<T> All<T>() => new Columns<T>(ColumnTypeFlags.All);

    
    
}
