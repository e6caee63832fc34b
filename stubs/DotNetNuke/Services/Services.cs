// Stand-in of the host platform: logging, event log, exceptions, localization, search entities and search types.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Xml.Linq;
using DotNetNuke.Common;
using DotNetNuke.ComponentModel;
using DotNetNuke.Data;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using DotNetNuke.Instrumentation;
using DotNetNuke.Services.Log.EventLog;
using DotNetNuke.Services.Search.Entities;
using DotNetNuke.UI.Skins;
using DotNetNuke.UI.Skins.Controls;

namespace DotNetNuke.Instrumentation
{
    public interface ILog
    {
        bool IsDebugEnabled { get; }
        bool IsInfoEnabled { get; }
        void Debug(object message);
        void DebugFormat(string format, params object[] args);
        void Info(object message);
        void InfoFormat(string format, params object[] args);
        void Warn(object message, Exception exception);
        void Error(object message, Exception exception);
    }

    public interface ILoggerSource
    {
        ILog GetLogger(Type type);
    }

    /// <summary>Hands on to log4net (configured by the running program).</summary>
    public class LoggerSource : ServiceLocator<ILoggerSource, LoggerSource>, ILoggerSource
    {
        protected override Func<ILoggerSource> GetFactory()
        {
            return () => new LoggerSource();
        }

        public ILog GetLogger(Type type)
        {
            return new Logger(log4net.LogManager.GetLogger(type));
        }

        private class Logger : ILog
        {
            private readonly log4net.ILog _log;

            public Logger(log4net.ILog log)
            {
                _log = log;
            }

            public bool IsDebugEnabled => _log.IsDebugEnabled;
            public bool IsInfoEnabled => _log.IsInfoEnabled;
            public void Debug(object message) => _log.Debug(message);
            public void DebugFormat(string format, params object[] args) => _log.DebugFormat(format, args);
            public void Info(object message) => _log.Info(message);
            public void InfoFormat(string format, params object[] args) => _log.InfoFormat(format, args);
            public void Warn(object message, Exception exception) => _log.Warn(message, exception);
            public void Error(object message, Exception exception) => _log.Error(message, exception);
        }
    }
}

namespace DotNetNuke.Services.Log.EventLog
{
    public interface IEventLogController
    {
        void AddLog(string name, string value, EventLogController.EventLogType logType);
    }

    /// <summary>Writes EventLog rows (log type, portal and user of the request when known, name, value, date).</summary>
    public class EventLogController : ServiceLocator<IEventLogController, EventLogController>, IEventLogController
    {
        private static readonly ILog Logger = LoggerSource.Instance.GetLogger(typeof(EventLogController));

        /// <summary>
        /// Only four log types are defined in this stub; DNN's EventLogType has many more.
        /// </summary>
        public enum EventLogType
        {
            ADMIN_ALERT,
            HOST_ALERT,
            GENERAL_EXCEPTION,
            MODULE_LOAD_EXCEPTION
        }

        protected override Func<IEventLogController> GetFactory()
        {
            return () => new EventLogController();
        }

        public void AddLog(string name, string value, EventLogType logType)
        {
            Write(logType, name, value);
        }

        internal static void Write(EventLogType logType, string name, string value)
        {
            try
            {
                var items = HttpContext.Current?.Items;
                Db.Execute("INSERT INTO EventLog (LogTypeKey, PortalID, UserID, LogName, LogValue, CreatedOnDate) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                    logType.ToString(), (items?[PortalSettings.ContextKey] as PortalSettings)?.PortalId ?? -1,
                    (items?["UserInfo"] as UserInfo)?.UserID ?? -1, name, value, DateTime.Now);
            }
            catch (Exception ex)
            {
                Logger.Error("The event log could not be written.", ex);
            }
        }
    }
}

namespace DotNetNuke.Services.Exceptions
{
    public class Exceptions
    {
        private static readonly ILog Logger = LoggerSource.Instance.GetLogger(typeof(Exceptions));

        public static void LogException(Exception exc)
        {
            Logger.Error(exc.Message, exc);
            EventLogController.Write(EventLogController.EventLogType.GENERAL_EXCEPTION, exc.GetType().FullName, exc.ToString());
        }

        /// <summary>Logs the failure and shows an error message in the module (with the exception's message when asked).</summary>
        public static void ProcessModuleLoadException(Control ctrl, Exception exc, bool displayErrorMessage)
        {
            Logger.Error(exc.Message, exc);
            EventLogController.Write(EventLogController.EventLogType.MODULE_LOAD_EXCEPTION, exc.GetType().FullName, exc.ToString());
            Skin.AddModuleMessage(ctrl, "An error has occurred while loading this module." + (displayErrorMessage ? " " + HttpUtility.HtmlEncode(exc.Message) : ""),
                ModuleMessage.ModuleMessageType.RedError);
        }
    }
}

namespace DotNetNuke.Services.Localization
{
    public class Localization
    {
        private static readonly ConcurrentDictionary<string, Dictionary<string, string>> Files = new ConcurrentDictionary<string, Dictionary<string, string>>();

        /// <summary>The value of "key" (or "key.Text") in the .resx file at the site path (~/ or /); "" when missing.</summary>
        public static string GetString(string key, string resourceFileRoot)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(resourceFileRoot))
            {
                return string.Empty;
            }

            // Only the neutral .resx file is read; DNN also looks for culture-specific and
            // portal-specific resource files for the current culture and falls back through them.
            var file = resourceFileRoot.EndsWith(".resx", StringComparison.OrdinalIgnoreCase) ? resourceFileRoot : resourceFileRoot + ".resx";
            var values = Files.GetOrAdd(Globals.MapPath(file), Load);
            return values.TryGetValue(key, out var value) || (!key.Contains(".") && values.TryGetValue(key + ".Text", out value)) ? value : string.Empty;
        }

        private static Dictionary<string, string> Load(string path)
        {
            var values = new Dictionary<string, string>();
            if (File.Exists(path))
            {
                foreach (var data in XDocument.Load(path).Root.Elements("data"))
                {
                    values[(string)data.Attribute("name")] = (string)data.Element("value") ?? "";
                }
            }

            return values;
        }
    }

    public class Locale
    {
        public string Code { get; set; }
    }

    public interface ILocaleController
    {
        Locale GetDefaultLocale(int portalId);
    }

    /// <summary>The default locale is the portal setting DefaultLanguage, else en-US.</summary>
    public class LocaleController : ComponentBase<ILocaleController, LocaleController>, ILocaleController
    {
        public Locale GetDefaultLocale(int portalId)
        {
            return new Locale { Code = PortalController.GetPortalSetting("DefaultLanguage", portalId, "en-US") };
        }
    }
}

namespace DotNetNuke.Services.Search.Entities
{
    [Serializable]
    public class SearchDocumentToDelete
    {
        public string UniqueKey { get; set; }
        public int PortalId { get; set; } = -1;
        public int SearchTypeId { get; set; } = -1;
        public int ModuleDefId { get; set; } = -1;
        public int ModuleId { get; set; } = -1;
        public int TabId { get; set; } = -1;
    }

    [Serializable]
    public class SearchDocument : SearchDocumentToDelete
    {
        /// <summary>
        /// This stub carries only these fields; DNN's SearchDocument also has others, such as Url,
        /// Description, Tags and AuthorUserId.
        /// </summary>
        public string Title { get; set; }
        public string Body { get; set; }
        public string QueryString { get; set; }
        public DateTime ModifiedTimeUtc { get; set; }
    }

    public class SearchType
    {
        public int SearchTypeId { get; set; }
        public string SearchTypeName { get; set; }
    }
}

namespace DotNetNuke.Services.Search.Internals
{
    public interface ISearchHelper
    {
        SearchType GetSearchTypeByName(string searchTypeName);
    }

    /// <summary>Search types from SearchTypes.</summary>
    public class SearchHelper : ServiceLocator<ISearchHelper, SearchHelper>, ISearchHelper
    {
        protected override Func<ISearchHelper> GetFactory()
        {
            return () => new SearchHelper();
        }

        public SearchType GetSearchTypeByName(string searchTypeName)
        {
            return Db.One<SearchType>("SELECT SearchTypeId, SearchTypeName FROM SearchTypes WHERE SearchTypeName = @p0", searchTypeName);
        }
    }
}
