// Stand-in of the host platform: Null, Json, DataCache, CBO, HtmlUtils, RegexUtils.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Caching;
using Newtonsoft.Json;

namespace DotNetNuke.Common.Utilities
{
    public class Null
    {
        public const int NullInteger = -1;
    }

    public static class Json
    {
        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string Serialize<T>(T value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }

    public delegate object CacheItemExpiredCallback(CacheItemArgs dataArgs);

    public class CacheItemArgs
    {
        public CacheItemArgs(string key, int timeout, CacheItemPriority priority, params object[] parameters)
        {
            CacheKey = key;
            CacheTimeOut = timeout;
            CachePriority = priority;
            ParamList = new ArrayList(parameters ?? new object[0]);
        }

        public string CacheKey { get; set; }
        public int CacheTimeOut { get; set; }
        public CacheItemPriority CachePriority { get; set; }
        public ArrayList ParamList { get; }
    }

    /// <summary>Hands on to HttpRuntime.Cache, which also works outside a web request.</summary>
    public static class DataCache
    {
        private static Cache Cache => HttpRuntime.Cache;

        public static object GetCache(string key)
        {
            return Cache[key];
        }

        public static void SetCache(string key, object value)
        {
            if (value == null)
            {
                Cache.Remove(key);
                return;
            }

            Cache.Insert(key, value);
        }

        public static void RemoveCache(string key)
        {
            Cache.Remove(key);
        }

        /// <summary>Removes every entry whose key starts with the given text (a full key removes that entry).</summary>
        public static void ClearCache(string cachePrefix)
        {
            var keys = new List<string>();
            var entries = Cache.GetEnumerator();
            while (entries.MoveNext())
            {
                if (entries.Key is string key && key.StartsWith(cachePrefix, StringComparison.Ordinal))
                {
                    keys.Add(key);
                }
            }

            keys.ForEach(k => Cache.Remove(k));
        }

        /// <summary>Get-or-add: a miss runs the callback and keeps a non-null result for CacheTimeOut minutes.</summary>
        public static T GetCachedData<T>(CacheItemArgs cacheItemArgs, CacheItemExpiredCallback cacheItemExpired)
        {
            // The callback runs without any lock, so concurrent misses on one key can each run it
            // and each insert its result; DotNetNuke's DataCache locks per cache key around the
            // callback.
            var value = Cache[cacheItemArgs.CacheKey];
            if (value == null)
            {
                value = cacheItemExpired(cacheItemArgs);
                if (value != null && cacheItemArgs.CacheTimeOut > 0)
                {
                    Cache.Insert(cacheItemArgs.CacheKey, value, null, DateTime.Now.AddMinutes(cacheItemArgs.CacheTimeOut),
                        Cache.NoSlidingExpiration, cacheItemArgs.CachePriority, null);
                }
            }

            return value == null ? default(T) : (T)value;
        }
    }

    /// <summary>Fills objects from a data reader by column name (case-insensitive) and closes the reader.</summary>
    public class CBO
    {
        public static List<T> FillCollection<T>(IDataReader dr)
        {
            var list = new List<T>();
            using (dr)
            {
                while (dr.Read())
                {
                    list.Add(Fill<T>(dr));
                }
            }

            return list;
        }

        public static T FillObject<T>(IDataReader dr)
        {
            using (dr)
            {
                return dr.Read() ? Fill<T>(dr) : default(T);
            }
        }

        public static T GetCachedObject<T>(CacheItemArgs cacheItemArgs, CacheItemExpiredCallback cacheItemExpired)
        {
            return DataCache.GetCachedData<T>(cacheItemArgs, cacheItemExpired);
        }

        internal static object ConvertValue(object value, Type type)
        {
            if (value == null || value is DBNull)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }

            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsInstanceOfType(value))
            {
                return value;
            }

            if (target.IsEnum)
            {
                return value is string name ? Enum.Parse(target, name, true) : Enum.ToObject(target, value);
            }

            if (target == typeof(Guid))
            {
                return value is byte[] bytes ? new Guid(bytes) : new Guid(value.ToString());
            }

            if (target == typeof(bool) && value is string text)
            {
                return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
            }

            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        private static T Fill<T>(IDataRecord record)
        {
            var item = Activator.CreateInstance<T>();
            for (var i = 0; i < record.FieldCount; i++)
            {
                var property = typeof(T).GetProperty(record.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property != null && property.CanWrite && !record.IsDBNull(i))
                {
                    property.SetValue(item, ConvertValue(record.GetValue(i), property.PropertyType));
                }
            }

            return item;
        }
    }

    public class HtmlUtils
    {
        /// <summary>Strips scripts, styles and tags, decodes entities, optionally removes punctuation, and collapses white space.</summary>
        public static string Clean(string html, bool removePunctuation)
        {
            if (string.IsNullOrEmpty(html))
            {
                return string.Empty;
            }

            html = Regex.Replace(html, @"<(script|style)\b[^>]*>.*?</\1\s*>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            html = HttpUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", " "));
            if (removePunctuation)
            {
                html = Regex.Replace(html, @"\p{P}", " ");
            }

            return Regex.Replace(html, @"\s+", " ").Trim();
        }
    }

    public static class RegexUtils
    {
        private static readonly ConcurrentDictionary<string, Regex> Cache = new ConcurrentDictionary<string, Regex>();

        public static Regex GetCachedRegex(string pattern, RegexOptions options = RegexOptions.None)
        {
            return Cache.GetOrAdd((int)options + ":" + pattern, k => new Regex(pattern, options));
        }
    }
}
