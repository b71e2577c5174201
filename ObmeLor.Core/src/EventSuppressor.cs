/*
 * Keeps a process-wide reference count per enum value, so code can ask whether events in a scope
 * are currently suppressed. Constructing a suppressor increments each given scope and Dispose
 * decrements it, so it is meant for a using block. IsSet is true while any live suppressor holds
 * the scope. Nested suppressors for the same scope stack: two give a count of 2, and the scope
 * clears only after both are disposed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace ObmeLor.Core
{
    public class EventSuppressor : IDisposable
    {
        #region Cache

        private static Dictionary<Enum, int> _cache = new();

        /// <summary>
        /// Returns a snapshot copy, so later suppressors do not change it.
        /// </summary>
        public static ImmutableDictionary<Enum, int> Cache() => _cache.ToImmutableDictionary();

        #endregion

        #region Constructor

        private Enum[] _scopes;

        public EventSuppressor(params Enum[] scopes)
        {
            _scopes = scopes;
            foreach (var scope in scopes)
            {
                // A missing scope yields 0, so the first suppressor stores 1.
                _cache.TryGetValue(scope, out var value);
                _cache[scope] = value + 1;
            }
        }

        public void Dispose()
        {
            foreach (var scope in _scopes)
            {
                if (_cache.TryGetValue(scope, out var value))
                {
                    // The entry is removed at 1 rather than kept at 0, and a scope already absent
                    // is left alone, so counts never go negative.
                    if (value <= 1)
                        _cache.Remove(scope);
                    else
                        _cache[scope] = value - 1;
                }
            }
        }

        #endregion

        #region Static Constructor

        public static bool IsSet(Enum scope)
        {
            return _cache.TryGetValue(scope, out var value) && value > 0;
        }

        public static EventSuppressor All<T>()
            where T : Enum
        {
            // Suppresses every value of enum T at once, for example all members of an event-kind
            // enum.
            return new EventSuppressor(Enum.GetValues(typeof(T)).Cast<Enum>().ToArray());
        }

        #endregion
    }
}
