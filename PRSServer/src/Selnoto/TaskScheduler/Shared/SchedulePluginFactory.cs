/*
 * Maps a schedule's document class name to the plugin that handles that entity type. It resolves
 * the name to an entity type and builds SchedulePlugin<that type>. It then searches this assembly
 * for a concrete, non-generic subclass and creates it with its parameterless constructor.
 * Successful lookups are cached per class name. A blank name, an unknown entity or a type without
 * a plugin class returns null.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Selnoto.TaskScheduler.Shared
{
    public static class SchedulePluginFactory
    {
        /// <summary>
        /// Only successful lookups are stored, so names without a plugin repeat the reflection
        /// search on every call.
        /// </summary>
        private static Dictionary<string, ISchedulePlugin> cache = new Dictionary<string, ISchedulePlugin>();

        public static ISchedulePlugin GetPlugin(string scheduleclass)
        {
            if (String.IsNullOrWhiteSpace(scheduleclass))
                return null;

            if (cache.ContainsKey(scheduleclass))
                return cache[scheduleclass];
            Type entityType;
            if (!CoreUtils.TryGetEntity(scheduleclass, out entityType))
                return null;
            
            Type defType = typeof(SchedulePlugin<>).MakeGenericType(entityType);
            // IsSubclassOf also matches indirect subclasses; if several match, whichever TypeList
            // yields first is used.
            Type found = CoreUtils.TypeList(new Assembly[] { typeof(SchedulePluginFactory).Assembly }, (Type myType) =>
                                                                        myType.IsClass &&
                                                                        !myType.IsAbstract &&
                                                                        !myType.IsGenericType &&
                                                                        myType.IsSubclassOf(defType)).FirstOrDefault();
            if (found == null)
                return null;

            ISchedulePlugin result = (ISchedulePlugin)Activator.CreateInstance(found);
            cache[scheduleclass] = result;
            return result;
        }
    }
}
