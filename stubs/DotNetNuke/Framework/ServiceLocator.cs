// Stand-in of the host platform: ServiceLocator, a lazy singleton built once from GetFactory().
using System;

namespace DotNetNuke.Framework
{
    public abstract class ServiceLocator<TContract, TSelf> where TSelf : ServiceLocator<TContract, TSelf>, new()
    {
        private static Lazy<TContract> _instance = new Lazy<TContract>(() => new TSelf().GetFactory()(), true);

        public static TContract Instance => _instance.Value;

        /// <summary>Replaces the instance (the host uses it for tests); null restores the factory.</summary>
        public static void SetTestableInstance(TContract instance)
        {
            _instance = instance == null
                ? new Lazy<TContract>(() => new TSelf().GetFactory()(), true)
                : new Lazy<TContract>(() => instance, true);
        }

        protected abstract Func<TContract> GetFactory();
    }
}
