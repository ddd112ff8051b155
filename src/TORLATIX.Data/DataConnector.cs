using System;
using System.IO;
using Mono.Data.Sqlite;

namespace TORLATIX.Data
{
    public enum DatabaseType
    {
        SQLite,
        SQLServer,
    }

    public enum Authentication
    {
        Windows,
    }

    /// <summary>
    /// An open database file. SQLite is the engine that runs here; a SQL Server Compact database
    /// is not opened.
    /// </summary>
    public class DataConnector : IDisposable
    {
        private readonly bool m_ownsConnection;

        /// <summary>
        /// Opens the database file in the folder; a name without an extension gets ".db3". A file
        /// that is not there is an error.
        /// </summary>
        public DataConnector(DatabaseType type, string folder, string fileName)
        {
            if (type != DatabaseType.SQLite)
                throw new NotSupportedException("A " + type + " database can't be opened here: " + fileName);
            DatabaseType = type;
            FilePath = Path.Combine(folder, Path.HasExtension(fileName) ? fileName : fileName + ".db3");
            if (!File.Exists(FilePath))
                throw new FileNotFoundException("The database file is not there.", FilePath);
            Connection = new SqliteConnection("Data Source=" + FilePath + ";Version=3;BinaryGUID=False;FailIfMissing=True");
            Connection.Open();
            m_ownsConnection = true;
        }

        /// <summary>
        /// A connector over the parent's open database, named after the part of the program that
        /// uses it; unless shared is false, closing it leaves the parent's connection open.
        /// </summary>
        public DataConnector(DataConnector parent, string name, bool shared)
        {
            DatabaseType = parent.DatabaseType;
            FilePath = parent.FilePath;
            Connection = parent.Connection;
            m_ownsConnection = !shared;
        }

        public DatabaseType DatabaseType { get; }

        public string FilePath { get; }

        public SqliteConnection Connection { get; private set; }

        /// <summary>
        /// Runs a statement; the count of rows it changed, or -1 with the error handed back.
        /// </summary>
        public int ExecuteCommand(string sql, ref Exception error)
        {
            try
            {
                using (var command = new SqliteCommand(sql, Connection))
                {
                    return command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                error = ex;
                return -1;
            }
        }

        public void Close()
        {
            if (m_ownsConnection)
                Connection?.Close();
            Connection = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
