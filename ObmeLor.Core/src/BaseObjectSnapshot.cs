/*
 * Captures the value of every schema property of an object at construction and writes those values
 * back on ResetObject. The reset first cancels pending changes, then sets each captured value in
 * cascade-only observing mode. Wherever a value differs, the pre-reset value is recorded as an
 * original value, so the reset itself shows as a change. The saved observing flags are restored at
 * the end.
 */
using System.Collections.Generic;
using System.Linq;

namespace ObmeLor.Core
{
    /// <summary>
    /// A snapshot of an object's properties, permitting resetting only properties of the object (and no nested sub/embedded objects).
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class BaseObjectSnapshot<T> where T: BaseObject
    {
        private readonly List<(IProperty, object?)> Values;
        private readonly T Object;
        public BaseObjectSnapshot(T obj)
        {
            Values = DatabaseSchema.Properties(obj.GetType()).Select(x => (x, x.Getter()(obj)))
                .ToList();
            Object = obj;
        }

        public void ResetObject()
        {
            Object.CancelChanges();
            var wasObserving = Object._observing;
            var wasObservingOnlyCascades = Object._observingOnlyCascades;
            Object.SetObserving(false,true);
            foreach (var (prop, value) in Values)
            {
                var before = prop.Getter()(Object);
                prop.Setter()(Object, value);
                if (before.HasChanged(value))
                {
                    Object.OriginalValueList[prop.Name] = before;
                }
            }
            Object.SetObserving(wasObserving, wasObservingOnlyCascades);
        }
    }
}
