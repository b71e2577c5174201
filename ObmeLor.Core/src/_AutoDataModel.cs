/*
 * Lazily finds every type in CoreUtils.Entities implementing IOneToMany<> or IManyToMany<,> and
 * caches the array after the first call.
 */
using System;
using System.Linq;

namespace ObmeLor.Core
{
    internal static class _AutoDataModel
    {
        private static Type[] _allo2mtypes = null;
        public static Type[] GetOneOrManyToManyTypes()
        {
            return _allo2mtypes ??= CoreUtils.Entities.Where(x =>
                x.HasInterface(typeof(IOneToMany<>)) || x.HasInterface(typeof(IManyToMany<,>))).ToArray();
        }
        
    }
}
