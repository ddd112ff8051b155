/*
 * Holds the settings of a media distribution run as properties and builds lazily evaluated joined
 * sequences that pair each observation media record with the node or section, inspection and
 * observation it belongs to. GetNodeMedia and GetSectionMedia both choose their source the same
 * way: when ValvaRiaModel is set they query its in-memory collections, otherwise they query
 * m_userDatabase. Because the joins are inner joins, objects without inspections, observations or
 * media yield no items. Section items also carry their end nodes through left joins, so either end
 * node may be null.
 */
using System;
using System.Collections.Generic;
using TORLATIX.ValvaRia.Database;
using TORLATIX.ValvaRia.Business;
using TORLATIX.ValvaRia.CommonBase;
using TORLATIX.ValvaRia.Data.EF;
using TORLATIX.Core.Logs;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Linq;
using System.Windows.Forms;
using TORLATIX.ValvaRia.DataExchange.Base.BLL;
using TORLATIX.ValvaRia.DataExchange.Base.Configurations;
using TORLATIX.ValvaRia.DataExchange.Base.Infrastructure;

namespace TORLATIX.ValvaRia.MediaDistribution
{
    public class MediaExDistribution : BaseMediaExDistribution
    {
        #region Constants

        private const string CLASS_NAME = "TORLATIX.ValvaRia.DataExchange.BLL.MediaDistribution";

        #endregion Constants

        #region Fields

        /// <summary>
        /// Queried by GetNodeMedia and GetSectionMedia only when ValvaRiaModel is null.
        /// </summary>
        private UserDatabase m_userDatabase;
        private MediaSet m_mediaSet;
        private int m_mediaType;
        private long m_mediaSize;
        private string m_mediaFolder;
        private bool m_picsOnFirstOnly;
        private bool m_separateProjects;
        private bool m_registerMediaSet;
        private string m_sizePerMedia;
        private string m_neededMedias;
        private string m_freeDiskspace;
        private string m_systemFolder;
        private string m_autorunFolder;
        private bool m_fileOverrun;

        private ILogger _logger = Logger.Get<BaseMediaDistribution>(VXComponent.MediaDistribution);

        #endregion Fields

        #region Nested Classes

        /// <summary>
        /// just a assistance class to deal with node file attachments in a more performant and readable way
        /// </summary>
        private class NodeMediaItem
        {
            #region Properties
            /// <summary>
            /// One row per media record of the node join chain, holding the parent records that
            /// produced it.
            /// </summary>
            public NODE Node { get; set; }
            public NODINSP Inspection { get; set; }
            public NODOBS Observation { get; set; }
            public NODOBSMM ObsMedia { get; set; }
            #endregion Properties
        }

        #endregion Nested Classes        

        #region Constructors

        public MediaExDistribution()
        {
        }

        #endregion Constructors

        #region Properties
        public String RenamingPatternName { get; set; }
        /// <summary>
        /// flag to indicate what kind of media set was created
        /// </summary>        
        public MediaSet MediaSet
        {
            get { return this.m_mediaSet; }
            set { this.m_mediaSet = value; }
        }


        /// <summary>
        /// media type
        /// </summary>
        public int MediaType
        {
            get { return this.m_mediaType; }
            set { this.m_mediaType = value; }
        }

        /// <summary>
        /// size of the created media
        /// </summary>
        public Int64 MediaSize
        {
            get { return this.m_mediaSize; }
            set { this.m_mediaSize = value; }
        }

        /// <summary>
        /// selected location for the created media
        /// </summary>
        public String MediaFolder
        {
            get { return this.m_mediaFolder; }
            set { this.m_mediaFolder = value; }
        }

        /// <summary>
        /// indicates if only pictures should be stored on the first inspection of every object
        /// </summary>
        public Boolean PicsOnFirstOnly
        {
            get { return this.m_picsOnFirstOnly; }
            set { this.m_picsOnFirstOnly = value; }
        }

        /// <summary>
        /// if separate projects indicates that the projects should be separated into diffrent folders
        /// </summary>
        public Boolean SeparateProjects
        {
            get { return this.m_separateProjects; }
            set { this.m_separateProjects = value; }
        }

        /// <summary>
        /// indicates if the media set should be registered
        /// </summary>
        public Boolean RegisterMediaSet
        {
            get { return this.m_registerMediaSet; }
            set { this.m_registerMediaSet = value; }
        }

        /// <summary>
        /// the selected or auto-calculated size per media (CD/DVD)
        /// </summary>
        public String SizePerMedia
        {
            get { return this.m_sizePerMedia; }
            set { this.m_sizePerMedia = value; }
        }

        /// <summary>
        /// the amount of needed media (CDs/DVDs)
        /// </summary>
        public String NeededMedias
        {
            get { return this.m_neededMedias; }
            set { this.m_neededMedias = value; }
        }

        /// <summary>
        /// amount of free diskspace on selected drive
        /// </summary>
        public String FreeDiskspace
        {
            get { return this.m_freeDiskspace; }
            set { this.m_freeDiskspace = value; }
        }

        /// <summary>
        /// The system folder which is part of media drive
        /// </summary>
        public String SystemFolder
        {
            get { return m_systemFolder; }
            set { m_systemFolder = value; }
        }
        /// <summary>
        /// The folder containing the autorun files
        /// </summary>
        public String AutorunFolder
        {
            get { return m_autorunFolder; }
            set { m_autorunFolder = value; }
        }

        /// <summary>
        /// a file was larger than disc size
        /// </summary>
        public bool FileOverrun
        {
            get { return this.m_fileOverrun; }
        }

        /// <summary>
        /// When non-null, GetNodeMedia and GetSectionMedia read this model's collections instead of
        /// m_userDatabase, so it must be set before either query is enumerated.
        /// </summary>
        public ValvariaModelExport ValvaRiaModel { get; set; }


        #endregion Properties

        #region Methods
        private IEnumerable<NodeMediaItem> GetNodeMedia()
        {
            // The model is checked on each call, and each branch returns a query that runs only
            // when enumerated, so enumerating the result twice runs the joins twice.
            if (ValvaRiaModel != null)
            {
                // Only the media collection is checked for null here; with no media there can be
                // no items, so an empty list is returned before any join is built.
                if (ValvaRiaModel.NodeObservationMedias == null)
                    return new List<NodeMediaItem>();
                // LINQ join keeps the outer order and, within each outer element, the order of the
                // inner sequence. Items therefore come out by node sort order, then inspection
                // sort order, then observation depth with sort order breaking ties, then media in
                // source order. For example, a node with two inspections of three media each
                // yields six items, grouped by inspection.
                var q =
                    (from r1 in ValvaRiaModel.FilteredNodes.OrderBy(x => x.OBJ_SortOrder)
                     join r2 in ValvaRiaModel.NodeInspections.OrderBy(x => x.INS_SortOrder) on r1.OBJ_PK equals r2.INS_Node_FK
                     join r3 in ValvaRiaModel.NodeObservations.OrderBy(x => x.OBS_Depth).ThenBy(x => x.OBS_SortOrder) on r2.INS_PK equals r3.OBS_Inspection_FK
                     join r4 in ValvaRiaModel.NodeObservationMedias on r3.OBS_PK equals r4.OMM_Observation_FK
                     select new NodeMediaItem()
                     {
                         Node = r1, Inspection = r2, Observation = r3, ObsMedia = r4
                     });
                return q;
            }
            else
            {
                // The database rows are joined in the order the calls return them; the observation
                // call is given only the depth string, with no sort order tie-break as in the
                // model branch.
                var q =
                    (from r1 in this.m_userDatabase.NODES("", "T0.OBJ_SortOrder")
                     join r2 in this.m_userDatabase.NODINSPS("", "T0.INS_SortOrder") on r1.OBJ_PK equals r2.INS_Node_FK
                     join r3 in this.m_userDatabase.NODOBSS("", "T0.OBS_Depth") on r2.INS_PK equals r3.OBS_Inspection_FK
                     join r4 in this.m_userDatabase.NODOBSMMS() on r3.OBS_PK equals r4.OMM_Observation_FK
                     select new NodeMediaItem()
                     {
                         Node = r1, Inspection = r2, Observation = r3, ObsMedia = r4
                     });
                return q;
            }

        }

        /// <summary>
        /// One row per section media record; NodeTo and NodeFrom are null when the section's node
        /// reference is null or matches no node in the joined set.
        /// </summary>
        private class SectionMediaItem
        {
            public SECTION Section { get; set; }
            public SECINSP Inspection { get; set; }
            public SECOBS Observation { get; set; }
            public SECOBSMM ObsMedia { get; set; }
            public NODE NodeTo { get; set; }
            public NODE NodeFrom { get; set; }
        }

        private IEnumerable<SectionMediaItem> GetSectionMedia()
        {
            if (ValvaRiaModel != null)
            {
                // As in GetNodeMedia, only the media collection is checked for null, giving an
                // empty list.
                if (ValvaRiaModel.SectionObservationMedias == null)
                    return new List<SectionMediaItem>();
                // The first four joins are inner joins ordered like GetNodeMedia, with
                // observations sorted by distance instead of depth. The node joins use into with
                // DefaultIfEmpty, making them left joins, so a missing end node never drops a
                // media item. Only FilteredNodes are searched, so an end node outside that filter
                // also becomes null.
                return
                    (from r1 in ValvaRiaModel.FilteredSections.OrderBy(x => x.OBJ_SortOrder)
                     join r2 in ValvaRiaModel.SectionInspections.OrderBy(x => x.INS_SortOrder) on r1.OBJ_PK equals r2.INS_Section_FK
                     join r3 in ValvaRiaModel.SectionObservations.OrderBy(x => x.OBS_Distance).ThenBy(x => x.OBS_SortOrder) on r2.INS_PK equals r3.OBS_Inspection_FK
                     join r4 in ValvaRiaModel.SectionObservationMedias on r3.OBS_PK equals r4.OMM_Observation_FK
                     join t2 in ValvaRiaModel.FilteredNodes on r1.OBJ_ToNode_REF equals (Guid?)t2.OBJ_PK
                     into nodeTo
                     from toN in nodeTo.DefaultIfEmpty()
                     join t3 in ValvaRiaModel.FilteredNodes on r1.OBJ_FromNode_REF equals (Guid?)t3.OBJ_PK
                     into nodeFrom
                     from fromN in nodeFrom.DefaultIfEmpty()
                     select new SectionMediaItem()
                     {
                         Section = r1, Inspection = r2, Observation = r3, ObsMedia = r4, NodeTo = toN, NodeFrom = fromN
                     });
            }
            else
            {
                // Same shape as the model branch, but the end nodes are looked up in the full
                // NODES() result rather than a filtered set.
                return
                    (from r1 in this.m_userDatabase.SECTIONS("", "T0.OBJ_SortOrder")
                     join r2 in this.m_userDatabase.SECINSPS("", "T0.INS_SortOrder") on r1.OBJ_PK equals r2.INS_Section_FK
                     join r3 in this.m_userDatabase.SECOBSS("", "T0.OBS_Distance") on r2.INS_PK equals r3.OBS_Inspection_FK
                     join r4 in this.m_userDatabase.SECOBSMMS() on r3.OBS_PK equals r4.OMM_Observation_FK
                     join t2 in this.m_userDatabase.NODES() on r1.OBJ_ToNode_REF equals (Guid?)t2.OBJ_PK
                     into nodeTo
                     from toN in nodeTo.DefaultIfEmpty()
                     join t3 in this.m_userDatabase.NODES() on r1.OBJ_FromNode_REF equals (Guid?)t3.OBJ_PK
                     into nodeFrom
                     from fromN in nodeFrom.DefaultIfEmpty()
                     select new SectionMediaItem()
                     {
                         Section = r1, Inspection = r2, Observation = r3, ObsMedia = r4, NodeTo = toN, NodeFrom = fromN
                     });
            }

        }
        #endregion Methods

        #region IVXTypedObject Members

        /// <summary>
        /// Returns the fixed type MediaExDistribution even on a derived instance. It is not an
        /// override of object.GetType, so it is used only when the call is made through a reference
        /// typed as this class.
        /// </summary>
        public Type GetType()
        {
            return typeof (MediaExDistribution);
        }

        #endregion
    }
}
