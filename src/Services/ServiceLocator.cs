/*
 * Keeps one shared registry that maps service types to implementations and hands out a single
 * instance per service type. Register<T1,T2> records an implementation type, which _Get builds
 * through its public parameterless constructor on first request and caches. Register<T>(obj)
 * stores a ready instance instead. Instance, Get and TryGet share one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Security;

namespace SELVEREN.Core.Services
{
    internal class ServiceLocator : IServiceLocator
    {
        private static readonly object TheLock = new object();
        private static IServiceLocator _instance;
        /// <summary>
        /// Service type to implementation type, used only until an instance is cached.
        /// </summary>
        private Dictionary<Type, Type> servicesType = new Dictionary<Type, Type>();
        /// <summary>
        /// Cached instances; checked first, so an instance given to Register&lt;T&gt;(obj) wins
        /// over a registered type.
        /// </summary>
        private Dictionary<Type, object> instantiatedServices = new Dictionary<Type, object>();

        public ServiceLocator()
        {

        }

       
        /// <summary>
        /// Instance
        /// </summary>
        public static IServiceLocator Instance
        {
            get
            {
                // Locking on every read makes creation happen once even with several threads; Get
                // and TryGet take the same lock.
                lock (TheLock)
                {
                    if (_instance == null)
                    {
                        _instance = new ServiceLocator();
                    }
                }
                return _instance;
            }
        }

        public T Get<T>() { lock (TheLock) return _Get<T>(); }
        public T TryGet<T>() { lock (TheLock) return _Get<T>(true); }

        /// <summary>
        /// Example: after Register&lt;IFoo, Foo&gt;(), the first Get&lt;IFoo&gt; builds Foo and
        /// caches it, and every later Get&lt;IFoo&gt; returns that same object.
        /// </summary>
        private T _Get<T>(bool allowNotExist = false)
        {
            if (instantiatedServices.ContainsKey(typeof(T)))
            {
                return (T)instantiatedServices[typeof(T)];
            }
            else
            {
                // TryGet returns default only when the type is neither cached nor registered; a
                // registered type is still built.
                if (allowNotExist && !servicesType.ContainsKey(typeof(T))) return default(T);
                try
                {
                    ConstructorInfo constructor = servicesType[typeof(T)].GetConstructor(new Type[] { });
                    Debug.Assert(constructor != null, "Cannot find a suitable constructor for " + typeof(T).ToString());
                    var obj = (T)constructor.Invoke(null);
                    instantiatedServices.Add(typeof(T), obj);

                    return obj;
                }
                catch (KeyNotFoundException)
                {
                    // An unregistered type in Get surfaces as ApplicationException rather than
                    // KeyNotFoundException.
                    throw new ApplicationException(string.Format("The requested service '{0}' is not registered", typeof(T).FullName));
                }
             
            }
        }

      

        /// <summary>
        /// Register
        /// </summary>
        /// <typeparam name="T1"></typeparam>
        /// <typeparam name="T2"></typeparam>
        /// <param name="allowReassignment"></param>
        public void Register<T1, T2>(bool allowReassignment=false)
        {
            // Without allowReassignment a second registration of the same type throws from
            // Dictionary.Add; with it, an instance already created from the old one is dropped.
            if (allowReassignment && servicesType.ContainsKey(typeof(T1))) servicesType.Remove(typeof(T1));
            if (allowReassignment) instantiatedServices.Remove(typeof(T1));
            servicesType.Add(typeof(T1), typeof(T2));
        }
        public void Register<T>(T obj, bool allowReassignment = false)
        {
            if (allowReassignment && instantiatedServices.ContainsKey(typeof(T))) instantiatedServices.Remove(typeof(T));
            // Without allowReassignment a second instance for the same type throws from
            // Dictionary.Add.
            instantiatedServices.Add(typeof(T), obj);
        }



    }
}
