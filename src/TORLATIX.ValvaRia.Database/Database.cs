using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TORLATIX.Data;
using TORLATIX.ValvaRia.Business;
using TORLATIX.ValvaRia.Data.EF;

namespace TORLATIX.ValvaRia.Database
{
    /// <summary>
    /// A database read through its entity sets; updated and inserted records wait until Commit
    /// writes them, or Rollback drops them.
    /// </summary>
    public abstract class Database : IDisposable
    {
        private readonly List<KeyValuePair<EntityRecord, bool>> m_changes = new List<KeyValuePair<EntityRecord, bool>>();

        protected Database(Entities entities)
        {
            Entities = entities;
        }

        protected Entities Entities { get; }

        public DataConnector Connector => Entities.Connector;

        public void ChangeTracking(bool on)
        {
            Entities.Tracking = on;
        }

        public void Update(EntityRecord record)
        {
            if (!m_changes.Any(c => c.Key == record))
                m_changes.Add(new KeyValuePair<EntityRecord, bool>(record, false));
        }

        /// <summary>
        /// The options belong to the program's full data layer; here the record alone is written.
        /// </summary>
        public void Update(BaseObjects obj, int options)
        {
            Update(obj.Record);
        }

        public void Insert(BaseObjects obj, int options)
        {
            m_changes.Add(new KeyValuePair<EntityRecord, bool>(obj.Record, true));
        }

        /// <summary>
        /// Writes the waiting records, in one transaction unless inTransaction is false. Without
        /// acceptChanges they stay waiting for the next Commit.
        /// </summary>
        public void Commit(bool acceptChanges = true, bool inTransaction = true)
        {
            var transaction = inTransaction ? Connector.Connection.BeginTransaction() : null;
            foreach (var change in m_changes)
                Entities.Write(change.Key, change.Value, transaction);
            transaction?.Commit();
            if (acceptChanges)
                m_changes.Clear();
        }

        public void Rollback()
        {
            m_changes.Clear();
            Entities.Clear();
        }

        public virtual void Dispose()
        {
            Connector.Close();
        }
    }

    public class UserDatabase : Database
    {
        private MetaDatabase m_metaDatabase;

        public UserDatabase(DataConnector connector) : base(new UserEntities(connector)) { }

        public UserEntities Entity => (UserEntities)Entities;

        /// <summary>
        /// Whether the meta database beside this one may be opened.
        /// </summary>
        public bool MetaAllowed { get; set; } = true;

        /// <summary>
        /// The meta database "&lt;name&gt;_Meta" beside this one, opened when first asked for.
        /// </summary>
        public MetaDatabase MetaDatabase
        {
            get
            {
                if (m_metaDatabase == null && MetaAllowed)
                {
                    string file = Connector.FilePath;
                    m_metaDatabase = new MetaDatabase(new DataConnector(Connector.DatabaseType, Path.GetDirectoryName(file),
                        Path.GetFileNameWithoutExtension(file) + "_Meta" + Path.GetExtension(file)));
                }
                return m_metaDatabase;
            }
        }

        public Project CurrentProject() => new Project(Entity.PROJECT.FirstOrDefault());

        public JOB[] JOBS() => Entity.JOB.ToArray();

        public OPERATOR[] OPERATORS() => Entity.Set<OPERATOR>().ToArray();

        // The list calls read with SQL: the condition and the order are written on the alias T0.

        public NODE[] NODES(string where = null, string orderBy = null, int skip = 0, int take = 0) => Entities.Read<NODE>(where, orderBy, skip, take).ToArray();

        public SECTION[] SECTIONS(string where = null, string orderBy = null, int skip = 0, int take = 0) => Entities.Read<SECTION>(where, orderBy, skip, take).ToArray();

        public NODINSP[] NODINSPS(string where = null, string orderBy = null, int skip = 0, int take = 0) => Entities.Read<NODINSP>(where, orderBy, skip, take).ToArray();

        public SECINSP[] SECINSPS(string where = null, string orderBy = null, int skip = 0, int take = 0) => Entities.Read<SECINSP>(where, orderBy, skip, take).ToArray();

        public NODOBS[] NODOBSS(string where = null, string orderBy = null, int skip = 0, int take = 0) => Entities.Read<NODOBS>(where, orderBy, skip, take).ToArray();

        public SECOBS[] SECOBSS(string where = null, string orderBy = null, int skip = 0, int take = 0) => Entities.Read<SECOBS>(where, orderBy, skip, take).ToArray();

        public NODOBSMM[] NODOBSMMS() => Entities.Read<NODOBSMM>(null, null, 0, 0).ToArray();

        public SECOBSMM[] SECOBSMMS() => Entities.Read<SECOBSMM>(null, null, 0, 0).ToArray();

        public DOCU[] DOCUS() => Entities.Read<DOCU>(null, null, 0, 0).ToArray();

        public override void Dispose()
        {
            m_metaDatabase?.Dispose();
            base.Dispose();
        }
    }

    public class SystemDatabase : Database
    {
        public SystemDatabase(DataConnector connector, bool changeTracking = true) : base(new SystemEntities(connector))
        {
            ChangeTracking(changeTracking);
        }

        public SystemEntities Entity => (SystemEntities)Entities;

        public List<SYSTPL> SYSTPLS(string where = null, string orderBy = null, int skip = 0, int take = 0) => Entities.Read<SYSTPL>(where, orderBy, skip, take);

        /// <summary>
        /// A new project entry with a new key; with insert it already waits for Commit.
        /// </summary>
        public ProjectDir NewProjectDir(string key, string type, bool insert)
        {
            var dir = new ProjectDir(new PROJDIR { PDIR_PK = Guid.NewGuid(), PDIR_Key = key, PDIR_Type = type });
            if (insert)
                Insert(dir, 0);
            return dir;
        }
    }

    public class MetaDatabase : Database
    {
        public MetaDatabase(DataConnector connector) : base(new Entities(connector)) { }

        public Entities Entity => Entities;
    }

    public class CatalogDatabase : Database
    {
        public CatalogDatabase(DataConnector connector) : base(new Entities(connector)) { }
    }

    /// <summary>
    /// The database library's shared instance; this module calls none of its members.
    /// </summary>
    public class ValvaRiaDatabaseLib
    {
    }
}
