/*
 * Runs SQL against the SQLite file named by path. Every call opens its own connection and builds a
 * command whose arguments are bound in order as @p0, @p1 and so on. The connection is disposed
 * before the call returns, so nothing stays open between calls. Query turns each row into a T
 * through the supplied callback, and the reader extensions convert NULL to null, 0 or
 * DateTime.MinValue. CreateSqliteDataTable runs schema statements through the same path.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace Solredex.CC.MessageService
{
    /// <summary>
    /// SQLite 访问：参数依次命名为 @p0、@p1 …
    /// </summary>
    internal static class SQLiteHelper
    {
        private static SqliteConnection Open(string path)
        {
            // Pooling is off, so disposing the connection releases the file instead of keeping it
            // for reuse.
            SqliteConnection connection = new SqliteConnection("Data Source=" + path + ";Pooling=False");
            connection.Open();
            return connection;
        }

        private static SqliteCommand Command(SqliteConnection connection, string sql, object[] parameters)
        {
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < parameters.Length; i++)
            {
                // A null argument is bound as DBNull.Value so it is stored as SQL NULL.
                command.Parameters.AddWithValue("@p" + i, parameters[i] ?? DBNull.Value);
            }
            return command;
        }

        public static int ExecuteSql(string path, string sql, params object[] parameters)
        {
            using (SqliteConnection connection = Open(path))
            {
                return Command(connection, sql, parameters).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 查询；strWhere 不为空时追加 " where " + strWhere
        /// </summary>
        public static List<T> Query<T>(string path, string sql, string strWhere, Func<SqliteDataReader, T> read)
        {
            if (!string.IsNullOrEmpty(strWhere))
            {
                // Example: "select * from Remind" with strWhere "IsOpen=1" becomes "select * from
                // Remind where IsOpen=1"; the condition is SQL text, and no parameters are bound.
                sql += " where " + strWhere;
            }
            List<T> list = new List<T>();
            using (SqliteConnection connection = Open(path))
            using (SqliteDataReader reader = Command(connection, sql, new object[0]).ExecuteReader())
            {
                while (reader.Read())
                {
                    list.Add(read(reader));
                }
            }
            return list;
        }

        public static string GetString(this SqliteDataReader reader, string name)
        {
            object value = reader[name];
            return value is DBNull ? null : value.ToString();
        }

        public static int GetInt(this SqliteDataReader reader, string name)
        {
            object value = reader[name];
            // SQLite integers arrive as 64-bit values; Convert.ToInt32 throws OverflowException
            // outside the int range.
            return value is DBNull ? 0 : Convert.ToInt32(value);
        }

        public static byte[] GetBytes(this SqliteDataReader reader, string name)
        {
            object value = reader[name];
            // A NULL or non-blob value gives null.
            return value as byte[];
        }

        public static DateTime GetDate(this SqliteDataReader reader, string name)
        {
            int ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? DateTime.MinValue : reader.GetDateTime(ordinal);
        }
    }

    /// <summary>
    /// 创建 SQLite 数据库文件及其表
    /// </summary>
    public class CreateSqliteDataTable
    {
        private readonly string m_Path;

        public CreateSqliteDataTable(string path)
        {
            m_Path = path;
        }

        public void CreateTable(string sql)
        {
            // SQLite creates the file on first open if it does not exist, so this can run against
            // a new path.
            SQLiteHelper.ExecuteSql(m_Path, sql);
        }
    }
}
