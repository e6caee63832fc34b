using System;
using System.Configuration;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;

namespace Visualizer.Tests
{
    /// <summary>
    /// On Mono the first use of HttpRuntime (the host's DataCache, an HttpException) swaps ConfigurationManager over to
    /// the web configuration system, after which the test assembly's own config file (connection string, appSettings)
    /// is no longer read. When the assembly loads, this lets that swap happen and puts the client configuration back.
    /// </summary>
    internal static class AppConfig
    {
        [ModuleInitializer]
        internal static void KeepTheTestConfigFile()
        {
            var field = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            var clientType = typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem");
            if (field == null || clientType == null)
            {
                return;
            }

            GC.KeepAlive(HttpRuntime.Cache);
            field.SetValue(null, Activator.CreateInstance(clientType, true));
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
