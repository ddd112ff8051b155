/*
 * Wraps database records in business objects. The generic base keeps the typed record as Data and
 * hands it to the non-generic base as Record, where the indexer reads any column by name through
 * reflection. Each concrete class ties one wrapper to one record type and adds only its
 * constructor.
 */
using System;
using TORLATIX.ValvaRia.Data.EF;

namespace TORLATIX.ValvaRia.Business
{
    public enum ObjectState
    {
        Unchanged,
        Added,
        Modified,
        Deleted,
    }

    /// <summary>
    /// A business object over one record of the database.
    /// </summary>
    public abstract class BaseObjects
    {
        /// <summary>
        /// Internal and abstract, so only classes in this assembly can supply it; the generic base
        /// does so for all the wrappers below.
        /// </summary>
        internal abstract EntityRecord Record { get; }

        /// <summary>
        /// The value of a column of the record; a name that the record lacks throws.
        /// </summary>
        public object this[string fieldName]
        {
            get
            {
                // A null record and a name that is no property both leave property null and so
                // throw; the lookup is case-sensitive.
                var property = Record?.GetType().GetProperty(fieldName);
                // Only properties with a setter count, the same rule by which Entities fills
                // columns, so a read-only property is refused even when it exists.
                if (property == null || !property.CanWrite)
                    throw new ArgumentException("No field " + fieldName + " in " + GetType().Name, nameof(fieldName));
                return property.GetValue(Record);
            }
        }

        /// <summary>
        /// False for null or for an object that holds no record.
        /// </summary>
        public static bool IsValid(BaseObjects obj)
        {
            return obj != null && obj.Record != null;
        }
    }

    public abstract class BaseObjects<T> : BaseObjects where T : EntityRecord
    {
        protected BaseObjects(T data)
        {
            // Data may be null; IsValid then gives false and the indexer throws.
            Data = data;
        }

        public T Data { get; }

        internal override EntityRecord Record => Data;
    }

    public class Project : BaseObjects<PROJECT> { public Project(PROJECT data) : base(data) { } }

    public class Job : BaseObjects<JOB> { public Job(JOB data) : base(data) { } }

    public class Section : BaseObjects<SECTION> { public Section(SECTION data) : base(data) { } }

    public class SecInspection : BaseObjects<SECINSP> { public SecInspection(SECINSP data) : base(data) { } }

    public class SecObservation : BaseObjects<SECOBS> { public SecObservation(SECOBS data) : base(data) { } }

    public class SecObsMM : BaseObjects<SECOBSMM> { public SecObsMM(SECOBSMM data) : base(data) { } }

    public class Node : BaseObjects<NODE> { public Node(NODE data) : base(data) { } }

    public class NodeInspection : BaseObjects<NODINSP> { public NodeInspection(NODINSP data) : base(data) { } }

    public class NodeObservation : BaseObjects<NODOBS> { public NodeObservation(NODOBS data) : base(data) { } }

    public class NodeObsMM : BaseObjects<NODOBSMM> { public NodeObsMM(NODOBSMM data) : base(data) { } }

    public class ProjectDir : BaseObjects<PROJDIR> { public ProjectDir(PROJDIR data) : base(data) { } }
}
