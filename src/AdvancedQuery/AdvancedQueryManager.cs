/*
 * Turns request query-string values into an OData filter, using rewrite rules stored as a JSON
 * array in one module setting. Both public methods load the rules through GetAdvancedQueries,
 * which reads the module's settings on every call. It yields null when the module, the setting or
 * valid JSON is missing. GetODataFilterQuery tries the rules in stored order and returns the first
 * one whose listed parameters all have values, with those values substituted into its template.
 */
using System.Collections.Specialized;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Framework;
using DotNetNuke.Services.Exceptions;

namespace Welsatix.StructuredContent.Visualizer.Components.AdvancedQuery
{
    public class AdvancedQueryManager : ServiceLocator<IAdvancedQueryManager, AdvancedQueryManager>, IAdvancedQueryManager
    {
        /// <summary>
        /// Setting key whose value holds the JSON array of AdvancedQuery rules.
        /// </summary>
        private const string ModuleSettingAdvancedFilterRewrite = "Visualizer_AdvancedFilter_Rewrite";

        private readonly IModuleController _moduleController;

        public AdvancedQueryManager()
        {
            _moduleController = ServiceLocator<IModuleController, ModuleController>.Instance;
        }

        protected override System.Func<IAdvancedQueryManager> GetFactory()
        {
            return () => new AdvancedQueryManager();
        }

        public bool IsAdvancedQuerySet(int moduleId, int tabId)
        {
            var advancedQueries = GetAdvancedQueries(moduleId, tabId);
            // An empty but valid array still counts as set here, even though GetODataFilterQuery
            // then returns null.
            return advancedQueries != null;
        }

        public string GetODataFilterQuery(int moduleId, int tabId, NameValueCollection queryStringParams)
        {
            var advancedQueries = GetAdvancedQueries(moduleId, tabId);
            if (advancedQueries == null)
            {
                return null;
            }

            foreach (var advancedQuery in advancedQueries)
            {
                var odataQuery = advancedQuery?.ODataFilterQueryFormat;
                if (string.IsNullOrEmpty(odataQuery))
                {
                    continue;
                }

                // Cleared when a listed parameter is absent or empty; the partly substituted
                // template is then dropped and the next rule is tried.
                var queryStringHasAllItems = true;
                // A template without a parameter list is a fixed filter that needs no values.
                foreach (var queryStringParam in advancedQuery.QueryStringParams ?? new string[0])
                {
                    var queryStringValue = queryStringParams[queryStringParam];
                    if (string.IsNullOrEmpty(queryStringValue))
                    {
                        queryStringHasAllItems = false;
                        break;
                    }

                    // Each [name] placeholder takes the request value with single quotes doubled,
                    // so for cat=O'Brien the template Category eq '[cat]' becomes Category eq
                    // 'O''Brien'.
                    odataQuery = odataQuery.Replace($"[{queryStringParam}]", queryStringValue.Replace("'", "''"));
                }

                if (queryStringHasAllItems)
                {
                    return odataQuery;
                }
            }

            return null;
        }

        private AdvancedQuery[] GetAdvancedQueries(int moduleId, int tabId)
        {
            var module = _moduleController.GetModule(moduleId, tabId, false);
            if (module == null)
            {
                return null;
            }

            var settings = module.ModuleSettings;
            if (!settings.ContainsKey(ModuleSettingAdvancedFilterRewrite))
            {
                return null;
            }

            var json = (string)settings[ModuleSettingAdvancedFilterRewrite];
            try
            {
                // Bad JSON is logged and then handled like a missing setting, so callers see null.
                return Json.Deserialize<AdvancedQuery[]>(json);
            }
            catch (System.Exception ex)
            {
                DotNetNuke.Services.Exceptions.Exceptions.LogException(ex);
                return null;
            }
        }
    }
}
