// Stands in for the Battlehub runtime editor: its service container (Battlehub.RTCommon.IOC).
using System;
using System.Collections.Generic;

namespace Battlehub.RTCommon
{
    /// <summary>
    /// The editor's services by interface. The editor registers them when it wakes and removes
    /// them when it is destroyed; Resolve gives null while nothing is registered, or once the
    /// editor that registered a service has been destroyed.
    /// </summary>
    public static class IOC
    {
        private static readonly Dictionary<Type, KeyValuePair<object, UnityEngine.Object>> services =
            new Dictionary<Type, KeyValuePair<object, UnityEngine.Object>>();

        public static T Resolve<T>()
        {
            KeyValuePair<object, UnityEngine.Object> entry;
            if (services.TryGetValue(typeof(T), out entry))
            {
                if (entry.Value == null)
                {
                    services.Remove(typeof(T));
                    return default(T);
                }
                return (T)entry.Key;
            }
            return default(T);
        }

        /// <summary>Registers a service that lives as long as its owner.</summary>
        internal static void Register<T>(T service, UnityEngine.Object owner)
        {
            services[typeof(T)] = new KeyValuePair<object, UnityEngine.Object>(service, owner);
        }

        internal static void Unregister<T>(T service)
        {
            KeyValuePair<object, UnityEngine.Object> entry;
            if (services.TryGetValue(typeof(T), out entry) && ReferenceEquals(entry.Key, service))
            {
                services.Remove(typeof(T));
            }
        }
    }
}
