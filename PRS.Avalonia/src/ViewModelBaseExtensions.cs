/*
 * Builds a cache name from the view model's runtime type name and T's name, adding "-tag" when tag
 * is not blank and ".id" when an id is given, in that order.
 */
using System;
using ObmeLor.Avalonia;

namespace PRS.Avalonia;

public static class ViewModelBaseExtensions
{
    public static string DefaultCacheFileName<T>(this IViewModelBase viewmodel, Guid? id = null, string? tag = null)
                where T : IShell
    {
        // Whitespace-only tags count as absent.
        if (!string.IsNullOrWhiteSpace(tag))
        {
            if (id.HasValue)
            {
                return $"{viewmodel.GetType().Name}.{typeof(T).Name}-{tag}.{id}";
            }
            return $"{viewmodel.GetType().Name}.{typeof(T).Name}-{tag}";
        }
        if (id.HasValue)
        {
            return $"{viewmodel.GetType().Name}.{typeof(T).Name}.{id}";
        }
        return $"{viewmodel.GetType().Name}.{typeof(T).Name}";
    }
}
