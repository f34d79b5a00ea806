// Stand-in of NExtensions' IoC container: one shared instance per type, built on first Get.
using System;
using System.Collections.Generic;

namespace NExtensions.InversionOfControl
{
    public static class IoC
    {
        private static readonly Dictionary<Type, Lazy<object>> entries = new Dictionary<Type, Lazy<object>>();

        public static void Register<TService, TImplementation>() where TImplementation : TService, new()
        {
            Set(typeof(TService), () => new TImplementation());
        }

        public static void Register<T>(Func<T> factory)
        {
            Set(typeof(T), () => factory());
        }

        /// <summary>
        /// An unregistered concrete class with a public parameterless constructor is built once and kept;
        /// any other unregistered type gives default.
        /// </summary>
        public static T Get<T>()
        {
            var type = typeof(T);
            Lazy<object> entry;
            lock (entries)
            {
                if (!entries.TryGetValue(type, out entry))
                {
                    if (type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null)
                        return default(T);
                    entries[type] = entry = new Lazy<object>(() => Activator.CreateInstance(type));
                }
            }
            return (T)entry.Value;
        }

        private static void Set(Type type, Func<object> factory)
        {
            lock (entries)
                entries[type] = new Lazy<object>(factory);
        }
    }
}
