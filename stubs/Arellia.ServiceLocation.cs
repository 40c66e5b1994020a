// Stands in for the Privilege Manager agent's service locator.
using System;
using System.Collections.Concurrent;

namespace Arellia.ServiceLocation
{
    /// <summary>
    /// Holds the agent's services by the type they are asked for.
    /// </summary>
    public static class ServiceLocator
    {
        private static readonly ConcurrentDictionary<Type, object> Services = new ConcurrentDictionary<Type, object>();

        /// <summary>
        /// Registers the service that answers for T.
        /// </summary>
        public static void Register<T>(T service)
        {
            Services[typeof(T)] = service;
        }

        /// <summary>
        /// Returns the service registered for T.
        /// </summary>
        public static T Resolve<T>()
        {
            return (T)Services[typeof(T)];
        }
    }
}
