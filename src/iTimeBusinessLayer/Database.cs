/*
 * Each call opens a fresh connection, binds the values in order, runs one command and disposes the
 * connection before returning. Query turns each row into a T through the caller's delegate and
 * returns a list, so the results stay usable after the connection closes.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;

namespace iTimeBusinessLayer
{
    /// <summary>
    /// Runs SQL on the iTime database of the DatabaseConnection connection string; the values go in as @p0, @p1...
    /// </summary>
    public static class Database
    {
        public static List<T> Query<T>(string sql, Func<SqlDataReader, T> read, params object[] values)
        {
            List<T> rows = new List<T>();
            using (SqlConnection connection = Open())
            using (SqlDataReader reader = Command(connection, sql, values).ExecuteReader())
            {
                while (reader.Read())
                {
                    // The delegate must copy values out of the reader, because the reader is
                    // closed once Query returns.
                    rows.Add(read(reader));
                }
            }
            return rows;
        }

        public static int Execute(string sql, params object[] values)
        {
            using (SqlConnection connection = Open())
            {
                return Command(connection, sql, values).ExecuteNonQuery();
            }
        }

        private static SqlConnection Open()
        {
            // When the DatabaseConnection entry is missing, the indexer returns null and this line
            // throws NullReferenceException.
            SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings["DatabaseConnection"].ConnectionString);
            connection.Open();
            return connection;
        }

        private static SqlCommand Command(SqlConnection connection, string sql, object[] values)
        {
            SqlCommand command = new SqlCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
            {
                // A char goes in as a one-character string, so flags such as 'N' match text
                // columns; null becomes DBNull.
                object value = values[i] is char flag ? flag.ToString() : values[i];
                command.Parameters.AddWithValue("@p" + i, value ?? DBNull.Value);
            }
            return command;
        }
    }
}
