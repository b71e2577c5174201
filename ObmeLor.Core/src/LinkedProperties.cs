/*
 * Keeps a static registry of property links, keyed by the linked entity type. Each link copies a
 * value from a property of a sub-object into a target property on the owning entity, and an
 * optional function can reject or replace that value. GetParent and GetPath walk the ISubObject
 * chain up to its first parent that is not a sub-object, building a dotted path on the way. The
 * Find methods use that parent's runtime type and the path to select registered links. The
 * registry is a plain Dictionary with no locking.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;

namespace ObmeLor.Core;

public static class LinkedProperties
{
    /// <summary>
    /// Links are keyed by typeof(TLinkedEntity), and lookups use parent.GetType() exactly, so a
    /// link registered for a base type is not found for a derived parent.
    /// </summary>
    private static readonly Dictionary<Type, List<ILinkedProperty>> _LinkedProperties = new();
    
    public static void Register<TLinkedEntity, TEntityLink, TType>(
        Expression<Func<TLinkedEntity, TEntityLink>> path, Expression<Func<TEntityLink, TType>> source, Expression<Func<TLinkedEntity, TType>> target,
        Func<TLinkedEntity, TType, Result<TType, string>>? func = null
    ) where TLinkedEntity: class where TEntityLink: class {
        LinkedProperty<TLinkedEntity, TEntityLink, TType> map = new(path, source, target, func);
        
        if (!_LinkedProperties.TryGetValue(map.Type, out var list)) {
            list = new();
            _LinkedProperties[map.Type] = list;
        }
        
        // Duplicates are judged by LinkedProperty.Equals, which ignores the function. Registering
        // the same paths again with a different function keeps the first registration.
        if (!list.Any(x => x.Equals(map)))
            list.Add(map);
    }

    /// <summary>
    /// Climbs the parent chain until a parent is not an ISubObject, then returns that parent, which
    /// may be null.
    /// </summary>
    public static BaseObject? GetParent(ISubObject link)
    {
        while (true)
        {
            var parent = link.GetLinkedParent();
            if (parent is not ISubObject next)
                return parent;
            
            link = next;
        }
    }

    public static string GetPath(ISubObject link)
    {
        var path = link.GetLinkedPath();
        while (true)
        {
            if (link.GetLinkedParent() is not ISubObject next)
                break;
            
            link = next;
            // Example: sub-object B has path "Address" and its parent A has path "Customer". The
            // path becomes "Customer.Address", and the loop stops at A's parent, which is not a
            // sub-object.
            path = $"{link.GetLinkedPath()}.{path}";
        }

        return path;
    }

    public static IEnumerable<ILinkedProperty> FindAll(Type parent)
    {
        if (_LinkedProperties.TryGetValue(parent, out var list))
            return list;
        
        return Enumerable.Empty<ILinkedProperty>();
    }

    public static IEnumerable<ILinkedProperty> Find(ISubObject subObject, out BaseObject? parent)
    {
        parent = GetParent(subObject);
        if (parent is null) 
            return new List<ILinkedProperty>();

        if (!_LinkedProperties.TryGetValue(parent.GetType(), out var list))
            return new List<ILinkedProperty>();

        var path = GetPath(subObject);

        return list.Where(x => x.Path == path);
    }

    public static bool Find(ISubObject subObject, 
        string name,
        [NotNullWhen(true)] out ILinkedProperty? property,
        [NotNullWhen(true)] out BaseObject? parent
    )
    {
        property = null;
        parent = GetParent(subObject);
        if (parent is null)
            return false;

        if (!_LinkedProperties.TryGetValue(parent.GetType(), out var list))
            return false;

        var path = GetPath(subObject);
        // Compares "Path.Source" with "path.name", leaving out the dot when a path is blank. Path
        // "Customer" with Source "Name" matches name "Name" under sub-object path "Customer". Path
        // "" with Source "Customer.Name" joins to the same string, so it matches as well.
        property = list.FirstOrDefault(x => string.Equals($"{x.Path}{(CoreUtils.IsNullOrWhiteSpace(x.Path) ? "" : ".")}{x.Source}", $"{path}{(CoreUtils.IsNullOrWhiteSpace(path) ? "" : ".")}{name}"));
        
        return property != null;
    }
    
    
}

public class LinkedProperty<TLinkedEntity, TEntityLink, TType>: ILinkedProperty
    where TLinkedEntity : class
    where TEntityLink : class
{
    private Func<TEntityLink, TType> _source;
    private readonly Func<TLinkedEntity, TType, Result<TType, string>>? _func;
    
    public Type Type => typeof(TLinkedEntity);
    public string Path { get; }
    public string Source { get; }
    public string Target { get; }

    public override string ToString()
    {
        return $"{CoreUtils.EntityName(Type).Split('.', StringSplitOptions.None).Last()}: {Path}{(string.IsNullOrWhiteSpace(Path) ? "" : ".")}{Source} => {Target}";
    }

    public LinkedProperty(
        Expression<Func<TLinkedEntity, TEntityLink>> path, Expression<Func<TEntityLink, TType>> source, Expression<Func<TLinkedEntity, TType>> target,
        Func<TLinkedEntity, TType, Result<TType, string>>? func = null
        )
    {
        Path = CoreUtils.GetFullPropertyName<TLinkedEntity, TEntityLink>(path);
        Source = CoreUtils.GetFullPropertyName<TEntityLink, TType>(source);
        Target = CoreUtils.GetFullPropertyName<TLinkedEntity, TType>(target);
        _func = func;
        // The source expression is compiled once here, so Update calls a delegate instead of
        // recompiling the expression.
        _source = source.Compile();
    }
    
    /// <summary>
    /// Returns without any change if either object has the wrong type, or if the function reports
    /// failure. Otherwise it writes the value, which the function may have replaced, into the
    /// Target property by name.
    /// </summary>
    public void Update(object from, object to)
    {
        if (from is not TEntityLink _from)
            return;
        
        if (to is not TLinkedEntity _to)
            return;
        
        TType value = _source.Invoke(_from);
        
        if (_func != null && !_func.Invoke(_to, value).Get(out value, out var __))
            return;
        
        CoreUtils.SetPropertyValue(to, Target, value);
    }

    public override bool Equals(object? obj)
    {
        if (obj is not ILinkedProperty _obj)
            return false;
        
        // The optional function is not part of equality.
        return (obj as ILinkedProperty)!.Type == Type && 
               string.Equals(_obj.Path, Path) && 
               string.Equals(_obj.Source, Source) && 
               string.Equals(_obj.Target, Target);
    }
}
