/*
 * Makes temporary folders and SQLite databases for the tests, built from schema files in the test
 * output folder. Each call to Execute or Scalar opens its own connection to the database file and
 * closes it again.
 */
using System;
using System.IO;
using Mono.Data.Sqlite;

namespace TORLATIX.ValvaRia.MediaDistribution.Tests
{
    /// <summary>
    /// Temporary folders and databases made from the shipped schema files.
    /// </summary>
    internal static class TestData
    {
        public static string NewFolder()
        {
            // A new GUID-named folder under temp/ValvaRiaTests on each call; nothing here deletes
            // it.
            string folder = Path.Combine(Path.GetTempPath(), "ValvaRiaTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Makes a database file from "ProjectDatabase.sql" or "SystemDatabase.sql".
        /// </summary>
        public static string CreateDatabase(string file, string schema)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            SqliteConnection.CreateFile(file);
            // The schema file is read from the folder the test assembly runs from.
            Execute(file, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, schema)));
            return file;
        }

        /// <summary>
        /// Runs SQL with the values as parameters @p0, @p1, ...
        /// </summary>
        public static void Execute(string file, string sql, params object[] values)
        {
            using (var command = Command(file, sql, values))
            {
                command.ExecuteNonQuery();
                // The using block disposes the command, and the connection that Command opened is
                // closed here.
                command.Connection.Close();
            }
        }

        public static object Scalar(string file, string sql, params object[] values)
        {
            using (var command = Command(file, sql, values))
            {
                object value = command.ExecuteScalar();
                command.Connection.Close();
                // A NULL column comes back as null rather than DBNull.
                return value is DBNull ? null : value;
            }
        }

        private static SqliteCommand Command(string file, string sql, object[] values)
        {
            // BinaryGUID=False stores GUIDs as text, which matches the Guid-to-string conversion
            // below.
            var connection = new SqliteConnection("Data Source=" + file + ";Version=3;BinaryGUID=False");
            connection.Open();
            var command = new SqliteCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
            {
                // A Guid becomes its string form and a bool becomes 1 or 0; for example, true is
                // stored as 1.
                object value = values[i] is Guid guid ? guid.ToString() : values[i] is bool flag ? (flag ? 1 : 0) : values[i];
                // A null value is passed as DBNull, so it is stored as SQL NULL.
                command.Parameters.AddWithValue("@p" + i, value ?? DBNull.Value);
            }
            return command;
        }
    }
}
