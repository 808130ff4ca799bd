// Stands in for the Battlehub runtime editor: its service container (Battlehub.RTCommon.IOC).
using System;
using System.Collections.Generic;

namespace Battlehub.RTCommon
{
    /// <summary>
    /// The editor's services by interface. The editor registers them when it wakes and removes
    /// them when it is destroyed; Resolve gives null while nothing is registered.
    /// </summary>
    public static class IOC
    {
        private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public static T Resolve<T>()
        {
            object service;
            if (services.TryGetValue(typeof(T), out service))
            {
                return (T)service;
            }
            return default(T);
        }

        internal static void Register<T>(T service)
        {
            services[typeof(T)] = service;
        }

        internal static void Unregister<T>(T service)
        {
            object current;
            if (services.TryGetValue(typeof(T), out current) && ReferenceEquals(current, service))
            {
                services.Remove(typeof(T));
            }
        }
    }
}
