// Stand-in of the maker's library: IocUtil, a registry of named component instances per contract.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welsatix.Common
{
    public static class IocUtil
    {
        private static readonly Dictionary<Type, Dictionary<string, object>> Instances = new Dictionary<Type, Dictionary<string, object>>();

        /// <summary>Registering a name again replaces the instance kept under it.</summary>
        public static void RegisterComponentInstance<T>(string name, T instance)
        {
            lock (Instances)
            {
                if (!Instances.TryGetValue(typeof(T), out var named))
                {
                    named = new Dictionary<string, object>();
                    Instances[typeof(T)] = named;
                }
                named[name] = instance;
            }
        }

        public static IEnumerable<T> GetInstanceContracts<T>()
        {
            lock (Instances)
            {
                return Instances.TryGetValue(typeof(T), out var named) ? named.Values.Cast<T>().ToList() : new List<T>();
            }
        }
    }
}
