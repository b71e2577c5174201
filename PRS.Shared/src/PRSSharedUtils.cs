/*
 * Passes this assembly to CoreUtils.RegisterClasses from a static class tagged with the
 * LibraryInitializer attribute.
 */
using ObmeLor.Core;

using System.Reflection;

using Selnoto.Classes;

namespace PRS.Shared
{
    [LibraryInitializer]
    public static class PRSSharedUtils 
    {
        
        public static void RegisterClasses()
        {
            CoreUtils.RegisterClasses(typeof(PRSSharedUtils).Assembly);
        }
        
    }
}
