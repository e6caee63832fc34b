// Stand-in of the host platform: DataProvider (stored procedures on MariaDB) and the stand-in's own SQL helper.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Services.Search.Entities;
using MySqlConnector;
using Newtonsoft.Json;

namespace DotNetNuke.Data
{
    public class DataProvider
    {
        private static readonly DataProvider Provider = new DataProvider();

        public static DataProvider Instance()
        {
            return Provider;
        }

        /// <summary>Connection string SiteSqlServer of the running program's config file.</summary>
        public virtual string ConnectionString =>
            ConfigurationManager.ConnectionStrings["SiteSqlServer"]?.ConnectionString
            ?? throw new ConfigurationErrorsException("The connection string SiteSqlServer is missing.");

        /// <summary>Runs the procedure; disposing the reader closes its connection.</summary>
        public virtual IDataReader ExecuteReader(string procedureName, params object[] commandParameters)
        {
            // Here the procedure name gets no database owner or object qualifier prefix, and the
            // arguments are bound by position as @p0, @p1 and so on. DotNetNuke's SQL Server
            // provider puts both prefixes in front of the name and matches arguments to the
            // procedure's discovered parameters.
            return Db.Reader(Call(procedureName, commandParameters), commandParameters);
        }

        public virtual int ExecuteNonQuery(string procedureName, params object[] commandParameters)
        {
            return Db.Execute(Call(procedureName, commandParameters), commandParameters);
        }

        /// <summary>The first column of the first row converted to T; no row, null or DBNull give default(T).</summary>
        public virtual T ExecuteScalar<T>(string procedureName, params object[] commandParameters)
        {
            return Db.Scalar<T>(Call(procedureName, commandParameters), commandParameters);
        }

        public virtual void AddSearchDeletedItems(SearchDocumentToDelete deletedIDocument)
        {
            Db.Execute("INSERT INTO SearchDeletedItems (DateCreated, Document) VALUES (@p0, @p1)", DateTime.UtcNow, JsonConvert.SerializeObject(deletedIDocument));
        }

        private static string Call(string procedureName, object[] parameters)
        {
            if (!Regex.IsMatch(procedureName ?? "", "^[A-Za-z0-9_]+$"))
            {
                throw new ArgumentException("Invalid stored procedure name: " + procedureName);
            }

            // MariaDB names are at most 64 characters: a longer name is called as its first 55
            // characters, "_" and the first 8 hex digits of the MD5 of the full name.
            if (procedureName.Length > 64)
            {
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    var hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(procedureName));
                    procedureName = procedureName.Substring(0, 55) + "_" + string.Concat(hash.Take(4).Select(b => b.ToString("x2")));
                }
            }

            return "CALL " + procedureName + "(" + string.Join(", ", Enumerable.Range(0, parameters?.Length ?? 0).Select(i => "@p" + i)) + ")";
        }
    }

    /// <summary>Plain parameterized SQL (values as @p0, @p1, ...) on the SiteSqlServer database.</summary>
    internal static class Db
    {
        internal static IDataReader Reader(string sql, params object[] args)
        {
            var command = Command(sql, args);
            try
            {
                return command.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                command.Connection.Dispose();
                throw;
            }
        }

        internal static int Execute(string sql, params object[] args)
        {
            using (var command = Command(sql, args))
            using (command.Connection)
            {
                return command.ExecuteNonQuery();
            }
        }

        internal static int Insert(string sql, params object[] args)
        {
            using (var command = Command(sql, args))
            using (command.Connection)
            {
                command.ExecuteNonQuery();
                return (int)command.LastInsertedId;
            }
        }

        internal static T Scalar<T>(string sql, params object[] args)
        {
            using (var command = Command(sql, args))
            using (command.Connection)
            {
                return (T)CBO.ConvertValue(command.ExecuteScalar(), typeof(T));
            }
        }

        internal static List<T> List<T>(string sql, params object[] args)
        {
            return CBO.FillCollection<T>(Reader(sql, args));
        }

        internal static T One<T>(string sql, params object[] args)
        {
            return CBO.FillObject<T>(Reader(sql, args));
        }

        /// <summary>Column 0 as key, column 1 as value.</summary>
        internal static Dictionary<string, string> Pairs(string sql, params object[] args)
        {
            var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var reader = Reader(sql, args))
            {
                while (reader.Read())
                {
                    pairs[reader.GetString(0)] = reader.IsDBNull(1) ? null : Convert.ToString(reader.GetValue(1));
                }
            }

            return pairs;
        }

        private static MySqlCommand Command(string sql, object[] args)
        {
            var connection = new MySqlConnection(DataProvider.Instance().ConnectionString);
            var command = new MySqlCommand(sql, connection);
            for (var i = 0; i < (args?.Length ?? 0); i++)
            {
                command.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            }

            connection.Open();
            return command;
        }
    }
}
