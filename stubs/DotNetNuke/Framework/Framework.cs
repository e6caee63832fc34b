// Stand-in of the host platform: services framework, page base, component registry, extension discovery, application info.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace DotNetNuke.Framework
{
    public interface IServicesFramework
    {
        void RequestAjaxScriptSupport();
    }

    /// <summary>Issues the anti-forgery cookie and writes its value into the page as a hidden input of the same name.</summary>
    public class ServicesFramework : ServiceLocator<IServicesFramework, ServicesFramework>, IServicesFramework
    {
        public const string AntiForgeryName = "__RequestVerificationToken";

        protected override Func<IServicesFramework> GetFactory()
        {
            return () => new ServicesFramework();
        }

        /// <summary>
        /// This stub registers no client scripts and only issues the anti-forgery token as a cookie
        /// and a hidden input, once per request. The platform's call also registers jQuery and its
        /// services-framework script for AJAX calls.
        /// </summary>
        public void RequestAjaxScriptSupport()
        {
            var context = HttpContext.Current;
            if (context == null || context.Items[AntiForgeryName] != null)
            {
                return;
            }

            var token = context.Request.Cookies[AntiForgeryName]?.Value;
            if (string.IsNullOrEmpty(token))
            {
                token = Guid.NewGuid().ToString("N");
                context.Response.Cookies.Add(new HttpCookie(AntiForgeryName, token) { HttpOnly = true, Path = "/" });
            }

            context.Items[AntiForgeryName] = token;
            (context.Handler as Page)?.ClientScript.RegisterHiddenField(AntiForgeryName, token);
        }
    }

    /// <summary>The host's page: Title, Description and KeyWords end up in the page header.</summary>
    public class CDefault : Page
    {
        public new string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public string KeyWords { get; set; } = "";

        protected override void OnPreRenderComplete(EventArgs e)
        {
            base.OnPreRenderComplete(e);
            if (Header == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(Title))
            {
                base.Title = Title;
            }

            AddMeta("description", Description);
            AddMeta("keywords", KeyWords);
        }

        private void AddMeta(string name, string content)
        {
            if (!string.IsNullOrEmpty(content))
            {
                Header.Controls.Add(new HtmlMeta { Name = name, Content = content });
            }
        }
    }
}

namespace DotNetNuke.ComponentModel
{
    public static class ComponentFactory
    {
        private static readonly ConcurrentDictionary<Type, object> Components = new ConcurrentDictionary<Type, object>();

        public static TContract GetComponent<TContract>()
        {
            return Components.TryGetValue(typeof(TContract), out var component) ? (TContract)component : default(TContract);
        }

        public static void RegisterComponentInstance<TContract>(object instance)
        {
            Components[typeof(TContract)] = instance;
        }
    }

    public abstract class ComponentBase<TContract, TType> where TType : class, TContract, new()
    {
        public static TContract Instance
        {
            get
            {
                var component = ComponentFactory.GetComponent<TContract>();
                if (component == null)
                {
                    component = new TType();
                    ComponentFactory.RegisterComponentInstance<TContract>(component);
                }

                return component;
            }
        }

        public static void RegisterInstance(TContract instance)
        {
            ComponentFactory.RegisterComponentInstance<TContract>(instance);
        }
    }

    /// <summary>Finds the types of the program's loaded and bin assemblies, and the MEF exports among them.</summary>
    internal static class ExtensionPoints
    {
        private static readonly string[] Skipped = { "System", "Microsoft", "mscorlib", "netstandard", "Mono.", "Newtonsoft", "log4net", "MySqlConnector", "Polly", "xunit" };
        private static readonly ConcurrentDictionary<Type, CompositionContainer> Containers = new ConcurrentDictionary<Type, CompositionContainer>();
        private static List<Type> _types;

        internal static IEnumerable<Type> Types => _types ?? (_types = LoadTypes());

        internal static IEnumerable<T> GetExports<T>()
        {
            var container = Containers.GetOrAdd(typeof(T), contract => new CompositionContainer(new TypeCatalog(
                Types.Where(t => Exports(t, contract)))));
            return container.GetExportedValues<T>();
        }

        internal static Type FindType(string typeName)
        {
            return Type.GetType(typeName, false) ?? Types.FirstOrDefault(t => t.FullName == typeName.Split(',')[0].Trim());
        }

        private static bool Exports(Type type, Type contract)
        {
            try
            {
                return type.GetCustomAttributes(typeof(ExportAttribute), false).Cast<ExportAttribute>().Any(a => a.ContractType == contract);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool Skip(string name)
        {
            return Skipped.Any(name.StartsWith);
        }

        private static List<Type> LoadTypes()
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToList();
            var bin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.RelativeSearchPath ?? "");
            foreach (var file in Directory.Exists(bin) ? Directory.GetFiles(bin, "*.dll") : new string[0])
            {
                try
                {
                    var name = AssemblyName.GetAssemblyName(file);
                    if (!Skip(name.Name) && assemblies.All(a => a.GetName().Name != name.Name))
                    {
                        assemblies.Add(Assembly.Load(name));
                    }
                }
                catch (Exception)
                {
                    // not a loadable assembly
                }
            }

            var types = new List<Type>();
            foreach (var assembly in assemblies.Where(a => !Skip(a.GetName().Name)))
            {
                try
                {
                    types.AddRange(assembly.GetTypes());
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types.AddRange(ex.Types.Where(t => t != null));
                }
            }

            return types;
        }
    }
}

namespace DotNetNuke.Collections
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }
    }
}

namespace DotNetNuke.Application
{
    /// <summary>The installed edition: the free platform.</summary>
    public class Application
    {
        public string SKU => "DNN";
    }

    public class DotNetNukeContext
    {
        public static DotNetNukeContext Current { get; } = new DotNetNukeContext();

        public Application Application { get; } = new Application();
    }
}
