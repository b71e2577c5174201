using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace ObmeLor.Core
{
    /// <summary>
    /// Probably this should be refactored as it's very general purpose and can be used anywhere,
    /// not just in ORM related things.
    ///
    /// This handles caching of constructors and invoking them.
    ///
    /// The reason for this is that using Newtonsoft JSON to deserialise objects is painfully slow
    /// because it uses Activator.CreateInstance to instantiate an object, rather than the constructor
    /// directly. As well as being slow itself, Newtonsoft also insists on using the default constructor
    /// even when other constructors are available.
    ///
    /// We wouldn't have much control over this, except that Newtonsoft defers to JsonConvert.Deserialize
    /// if it encounters an object that does not have a default constructor (and all Entity derived classes
    /// do not because none of them actually *need* a default constructor - they all require at least a DB interface
    /// in the constructor)
    /// </summary>
    public static class EntityFactory
    {
        /// <summary>
        /// A plain Dictionary with no locking; concurrent first calls for new types may race on it.
        /// </summary>
        private static readonly Dictionary<Type, ObjectActivator> _cache = new();

        /// <summary>
        /// Updated to use a constructor instead.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public delegate object ObjectActivator(params object[] args);

        /// <summary>
        /// Returns a delegate that calls a given constructor (ConstructorInfo) with a given
        /// object[] array.
        /// </summary>
        /// <param name="ctor"></param>
        /// <returns></returns>
        public static ObjectActivator GetActivator<T>(ConstructorInfo ctor)
        {
            var type = ctor.DeclaringType;
            var paramsInfo = ctor.GetParameters();

            //create a single param of type object[]
            var param = Expression.Parameter(typeof(object[]), "args");

            // One expression per constructor parameter, each read from the same object[] argument
            // by position.
            var argsExp = new Expression[paramsInfo.Length];

            //pick each arg from the params array 
            //and create a typed expression of them
            for (var i = 0; i < paramsInfo.Length; i++)
            {
                Expression index = Expression.Constant(i);
                var paramType = paramsInfo[i].ParameterType;

                Expression paramAccessorExp = Expression.ArrayIndex(param, index);

                // Convert unboxes value types and casts reference types, so a wrong argument type
                // throws InvalidCastException when the delegate is invoked, not here.
                Expression paramCastExp = Expression.Convert(paramAccessorExp, paramType);

                argsExp[i] = paramCastExp;
            }

            //make a NewExpression that calls the
            //ctor with the args we just created
            var newExp = Expression.New(ctor, argsExp);

            //create a lambda with the New
            //Expression as body and our param object[] as arg
            var lambda = Expression.Lambda(typeof(ObjectActivator), newExp, param);

            // Compiling is costly, which is why results are cached per type by the callers below.
            var compFunc = lambda.Compile();
            return (ObjectActivator) compFunc;
        }

        /// <summary>
        /// Invokes the default (=no arguments) constructor for the given type.
        ///
        /// If the constructor is not already in the cache, it will add it to the cache and return the result;
        /// if it's already present it reads from the cache.
        ///
        /// This method must be used before using the constructor elsewhere, because it's required before the
        /// cached version of the constructor can be used.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static T CreateEntity<T>() where T : BaseObject
        {
            if (!_cache.ContainsKey(typeof(T)))
            {
                // Uses the public parameterless constructor, since Invoke passes no arguments.
                var ctor = typeof(T).GetConstructors().First(c => c.GetParameters().Length == 0);
                _cache[typeof(T)] = GetActivator<T>(ctor);
            }

            // Invoke with no arguments passes an empty array, which only fits a parameterless
            // constructor.
            return (T)_cache[typeof(T)].Invoke();
        }
        
        /// <summary>
        /// Invokes the default (=no arguments) constructor for the given type.
        ///
        /// If the constructor is not already in the cache, it will add it to the cache and return the result;
        /// if it's already present it reads from the cache.
        ///
        /// This method must be used before using the constructor elsewhere, because it's required before the
        /// cached version of the constructor can be used.
        /// 
        /// This overload allows you to invoke the cache using a Type object rather than a type generic.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static object CreateEntity(Type type)
        {
            if (!_cache.ContainsKey(type))
            {
                var ctor = type.GetConstructors().First(c => c.GetParameters().Length == 0);
                // cant use CreateEntity<T>() since we are using a type object..
                var generic = typeof(EntityFactory).GetMethod("GetActivator").MakeGenericMethod(type);
                _cache[type] = (ObjectActivator)generic.Invoke(null, new object[]{ctor});
            }

            return _cache[type].Invoke();
        }
    }

}
