/*
 * Registers the classes of this store assembly with the core class registry.
 */
using System.Reflection;
using ObmeLor.Core;

using Selnoto.Classes;



namespace Selnoto.Stores
{
    public static class StoreUtils
    {
        public static void RegisterClasses()
        {
            CoreUtils.RegisterClasses(new Assembly[] { typeof(StoreUtils).Assembly });
        }
    }
}
