using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace DataRWDalDrive.DB
{
    /// <summary>
    /// SQLite access for the DB classes. The database file lies beside the assemblies and is
    /// created from the shipped schema.sql when it is missing. Every value goes in as a parameter.
    /// </summary>
    public static class SqliteHelper
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// Path of the database file.
        /// </summary>
        public static string DatabaseFile { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DriverManager.db");

        private static SqliteConnection Open()
        {
            bool create = !File.Exists(DatabaseFile);
            var connection = new SqliteConnection("Data Source=" + DatabaseFile);
            connection.Open();
            if (create)
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"));
                    command.ExecuteNonQuery();
                }
            }
            return connection;
        }

        private static SqliteCommand Command(SqliteConnection connection, string sql, object[] args)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
                command.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            return command;
        }

        /// <summary>
        /// Runs a query whose parameters are @p0, @p1, ... and maps each row onto a new T by column name.
        /// </summary>
        public static List<T> Query<T>(string sql, params object[] args) where T : new()
        {
            lock (_lock)
            {
                using (var connection = Open())
                using (var command = Command(connection, sql, args))
                using (var reader = command.ExecuteReader())
                {
                    var list = new List<T>();
                    while (reader.Read())
                    {
                        var item = new T();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            var property = typeof(T).GetProperty(reader.GetName(i));
                            if (property != null && !reader.IsDBNull(i))
                                property.SetValue(item, Convert.ChangeType(reader.GetValue(i), property.PropertyType));
                        }
                        list.Add(item);
                    }
                    return list;
                }
            }
        }

        /// <summary>
        /// Runs a statement whose parameters are @p0, @p1, ...; returns the count of affected rows.
        /// </summary>
        public static int Execute(string sql, params object[] args)
        {
            lock (_lock)
            {
                using (var connection = Open())
                using (var command = Command(connection, sql, args))
                {
                    return command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Runs a query; returns the first column of its first row as an integer, 0 when there is no row or the value is null.
        /// </summary>
        public static int Scalar(string sql, params object[] args)
        {
            lock (_lock)
            {
                using (var connection = Open())
                using (var command = Command(connection, sql, args))
                {
                    var value = command.ExecuteScalar();
                    return value == null || value is DBNull ? 0 : Convert.ToInt32(value);
                }
            }
        }

        /// <summary>
        /// Inserts the item's properties as the columns of one new row of the table.
        /// </summary>
        public static int Insert(string table, object item)
        {
            var properties = item.GetType().GetProperties();
            var sql = $"INSERT INTO {table} ({string.Join(",", properties.Select(p => p.Name))}) VALUES ({string.Join(",", properties.Select((p, i) => "@p" + i))})";
            return Execute(sql, properties.Select(p => p.GetValue(item)).ToArray());
        }

        /// <summary>
        /// Writes the item's properties into the row whose key column equals the item's key property.
        /// </summary>
        public static int Update(string table, string key, object item)
        {
            var properties = item.GetType().GetProperties().Where(p => p.Name != key).ToList();
            var sql = $"UPDATE {table} SET {string.Join(",", properties.Select((p, i) => p.Name + "=@p" + i))} WHERE {key}=@p{properties.Count}";
            var args = properties.Select(p => p.GetValue(item)).ToList();
            args.Add(item.GetType().GetProperty(key).GetValue(item));
            return Execute(sql, args.ToArray());
        }
    }
}
