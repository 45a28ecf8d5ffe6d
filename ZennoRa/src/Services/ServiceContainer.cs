/*
 * Acts as a type-keyed service locator. Register stores a factory per type and replaces any
 * earlier one. Resolve runs the factory on the first request through Lazy and returns that same
 * instance afterwards.
 */
using System;
using System.Collections.Generic;

namespace ZennoRa.Services
{
    public static class ServiceContainer
    {
        static readonly Dictionary<Type, Lazy<object>> services = new Dictionary<Type, Lazy<object>>();

        public static void Register<T>(Func<T> function)
        {
            services[typeof(T)] =
                new Lazy<object>(() => function.Invoke());
        }

        public static T Resolve<T>()
        {
            return (T)Resolve(typeof(T));
        }

        public static object Resolve(Type type)
        {
            // Lookup is by exact type, so an unregistered type, even a base or interface of a
            // registered one, throws KeyNotFoundException.
            if (services.TryGetValue(type, out Lazy<object> service))
            {
                return service.Value;
            }
            else
            {
                throw new KeyNotFoundException(string.Format("Service not found for type '{0}'", type));
            }
        }
    }
}
