using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Mono.Data.Sqlite;
using TORLATIX.Data;

namespace TORLATIX.ValvaRia.Data.EF
{
    /// <summary>
    /// A row of a table named like its class; its columns are the properties that can be set.
    /// </summary>
    public abstract class EntityRecord
    {
        /// <summary>
        /// The entity sets that read the record, through which it reaches its parent records.
        /// </summary>
        protected internal Entities Context { get; internal set; }
    }

    /// <summary>
    /// The tables of one database read into records. With tracking on, each table is read once and
    /// the same records are handed out until the changes are dropped; with tracking off, every
    /// access reads the table again.
    /// </summary>
    public class Entities
    {
        private readonly Dictionary<Type, IList> m_sets = new Dictionary<Type, IList>();

        public Entities(DataConnector connector)
        {
            Connector = connector;
        }

        public DataConnector Connector { get; }

        public bool Tracking { get; set; } = true;

        public List<T> Set<T>() where T : EntityRecord, new()
        {
            if (!Tracking)
                return Read<T>(null, null, 0, 0);
            if (!m_sets.TryGetValue(typeof(T), out IList set))
                m_sets[typeof(T)] = set = Read<T>(null, null, 0, 0);
            return (List<T>)set;
        }

        /// <summary>
        /// Forgets the records read so far, so the next access reads the database again.
        /// </summary>
        public void Clear()
        {
            m_sets.Clear();
        }

        /// <summary>
        /// Reads the rows of T's table (alias T0) that the SQL condition keeps, in the SQL order,
        /// skipping and taking rows when those are above 0.
        /// </summary>
        public List<T> Read<T>(string where, string orderBy, int skip, int take) where T : EntityRecord, new()
        {
            string sql = "SELECT T0.* FROM [" + typeof(T).Name + "] T0";
            if (!string.IsNullOrEmpty(where))
                sql += " WHERE " + where;
            if (!string.IsNullOrEmpty(orderBy))
                sql += " ORDER BY " + orderBy;
            if (skip > 0 || take > 0)
                sql += " LIMIT " + (take > 0 ? take : -1) + " OFFSET " + Math.Max(skip, 0);

            var result = new List<T>();
            using (var command = new SqliteCommand(sql, Connector.Connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var record = new T { Context = this };
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        PropertyInfo property = typeof(T).GetProperty(reader.GetName(i));
                        if (property != null && property.CanWrite && !reader.IsDBNull(i))
                            property.SetValue(record, ToProperty(reader.GetValue(i), property.PropertyType));
                    }
                    result.Add(record);
                }
            }
            return result;
        }

        /// <summary>
        /// Writes a record with its values as parameters: a new row, or the row with its key.
        /// </summary>
        public void Write(EntityRecord record, bool insert, SqliteTransaction transaction)
        {
            PropertyInfo[] columns = Columns(record.GetType());
            string table = "[" + record.GetType().Name + "]";
            string key = columns.First(c => c.Name.EndsWith("_PK")).Name;
            string sql = insert
                ? "INSERT INTO " + table + " (" + string.Join(", ", columns.Select(c => "[" + c.Name + "]")) + ") VALUES (" + string.Join(", ", columns.Select(c => "@" + c.Name)) + ")"
                : "UPDATE " + table + " SET " + string.Join(", ", columns.Select(c => "[" + c.Name + "] = @" + c.Name)) + " WHERE [" + key + "] = @" + key;
            using (var command = new SqliteCommand(sql, Connector.Connection, transaction))
            {
                foreach (PropertyInfo column in columns)
                    command.Parameters.AddWithValue("@" + column.Name, ToColumn(column.GetValue(record)));
                command.ExecuteNonQuery();
            }
        }

        private static PropertyInfo[] Columns(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetSetMethod() != null).ToArray();
        }

        private static object ToProperty(object value, Type type)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(Guid))
                return value is Guid guid ? guid : new Guid(value.ToString());
            if (target == typeof(DateTime))
                return value is DateTime date ? date : DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// GUIDs are stored as text, as the SQL of the program compares them, and flags as 0 or 1.
        /// </summary>
        private static object ToColumn(object value)
        {
            switch (value)
            {
                case null: return DBNull.Value;
                case Guid guid: return guid.ToString();
                case bool flag: return flag ? 1 : 0;
                default: return value;
            }
        }
    }

    public class UserEntities : Entities
    {
        public UserEntities(DataConnector connector) : base(connector) { }

        public List<PROJECT> PROJECT => Set<PROJECT>();

        public List<JOB> JOB => Set<JOB>();

        public List<JOBPOS> JOBPOS => Set<JOBPOS>();

        public List<SECOBSMM> SECOBSMM => Set<SECOBSMM>();

        public List<NODOBSMM> NODOBSMM => Set<NODOBSMM>();

        public List<USRLIST> USRLIST => Set<USRLIST>();
    }

    public class SystemEntities : Entities
    {
        public SystemEntities(DataConnector connector) : base(connector) { }

        public List<SYSCOL> SYSCOL => Set<SYSCOL>();

        public List<PROGVIEW> PROGVIEW => Set<PROGVIEW>();

        public List<SYSLIST> SYSLIST => Set<SYSLIST>();
    }
}
