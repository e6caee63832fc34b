// Stand-in of the maker's library: application lifecycle events and the start-up hook that raises them.
using System;
using System.Linq;
using System.Reflection;

namespace Welsatix.Components.Events.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class IgnoreVersionMatchCheckAttribute : Attribute
    {
    }
}

namespace Welsatix.Components.Events
{
    public interface IAppLifecycleEvents
    {
        void ApplicationBegin();
        void ApplicationEnd();
    }

    public static class AppLifecycle
    {
        /// <summary>Called by the site at start: runs ApplicationBegin of every IAppLifecycleEvents class in the loaded assemblies.</summary>
        public static void ApplicationBegin()
        {
            var types = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(GetLoadableTypes)
                .Where(t => typeof(IAppLifecycleEvents).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null);
            foreach (var type in types.ToList())
            {
                ((IAppLifecycleEvents)Activator.CreateInstance(type)).ApplicationBegin();
            }
        }

        private static Type[] GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (Exception)
            {
                return new Type[0];
            }
        }
    }
}
