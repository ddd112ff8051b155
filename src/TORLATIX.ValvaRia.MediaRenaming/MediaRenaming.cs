using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TORLATIX.Core;
using TORLATIX.Core.Logs;
using TORLATIX.ValvaRia.Business;
using TORLATIX.ValvaRia.CommonBase;
using TORLATIX.ValvaRia.Data.EF;
using TORLATIX.ValvaRia.MediaDistribution;
using TORLATIX.ValvaRia.MediaDistribution.MediaRenaming;

namespace TORLATIX.ValvaRia.MediaRenaming
{
    /// <summary>
    /// The kind of a media file; its name keys the naming pattern of that kind.
    /// </summary>
    public enum MediaType
    {
        Other,
        SectionPicture,
        SectionVideo,
        NodePicture,
        NodeVideo,
    }

    /// <summary>
    /// Names media files by the pattern of their media type, keeping one prepared part list a type
    /// so that counters go on from file to file.
    /// </summary>
    public class MediaNameProvider
    {
        private readonly MediaNaming m_naming;
        private readonly Dictionary<MediaType, List<NamingPart>> m_parts = new Dictionary<MediaType, List<NamingPart>>();

        /// <summary>
        /// Field values go into the names as they are stored; the template service that the
        /// caller may hand in is not needed for that.
        /// </summary>
        public MediaNameProvider(MediaNaming naming, ITemplateService templateService)
        {
            m_naming = naming;
        }

        public string CustomPatternParentType { get; set; }

        /// <summary>
        /// The fields that the type's pattern reads.
        /// </summary>
        public string[] GetPatternRequiredFieldsForType(MediaType type)
        {
            return Parts(type).Where(p => p.PART_Use && (p.PART_Type ?? "").ToUpper() == "FLD").Select(p => p.PART_Text).ToArray();
        }

        /// <summary>
        /// The new name without extension; null when the type has no pattern in use.
        /// </summary>
        public string GetName(MediaType type, MediaRenamingSetup.RenamingData data)
        {
            return MediaNaming.ComposeName(Parts(type), data.DataObjects);
        }

        private List<NamingPart> Parts(MediaType type)
        {
            if (!m_parts.TryGetValue(type, out List<NamingPart> parts))
                m_parts[type] = parts = m_naming.GetNamingList(type.ToString());
            return parts;
        }
    }

    public static class MediaRenamingSetup
    {
        public static class RenamingConfig
        {
            /// <summary>
            /// The naming pattern saved under the name in the program's configuration.
            /// </summary>
            public static MediaNaming GetRenamingPattern(string name)
            {
                string folder = Path.Combine(VXRootPathsProvider.DocumentsRootPath, "ValvaRiaVX", "Config");
                return new MediaNaming(new BaseConfig(null, "Program.config", folder), name);
            }
        }

        /// <summary>
        /// What a media file is named from: the records of its media row, and the file.
        /// </summary>
        public class RenamingData
        {
            public RenamingData(BaseObjects[] dataObjects)
            {
                DataObjects = dataObjects;
            }

            public BaseObjects[] DataObjects { get; }

            public string FilePath { get; set; }
        }

        /// <summary>
        /// Finds the records of a media row through the project database's entity sets. The
        /// naming reads the fields from these records itself, so the required fields, the
        /// template, the meta database and the logger that the caller hands in are not used.
        /// </summary>
        public class RenamingDataCreator
        {
            private readonly UserEntities m_entities;

            public RenamingDataCreator(string[] requiredFields, Guid templateId, UserEntities userEntities, Entities metaEntities, ILogger logger)
            {
                m_entities = userEntities;
            }

            /// <summary>
            /// CLI media are videos, PI1 to PI6 pictures, of a section or of a node.
            /// </summary>
            public static MediaType MapToMediaType(string mediaType, string objectType, bool isSection)
            {
                switch (mediaType)
                {
                    case "CLI":
                        return isSection ? MediaType.SectionVideo : MediaType.NodeVideo;
                    case "PI1": case "PI2": case "PI3": case "PI4": case "PI5": case "PI6":
                        return isSection ? MediaType.SectionPicture : MediaType.NodePicture;
                    default:
                        return MediaType.Other;
                }
            }

            public RenamingData Create(SECOBSMM media)
            {
                SECOBS observation = media.SECOBS;
                SECINSP inspection = observation?.SECINSP;
                SECTION section = m_entities.Set<SECTION>().FirstOrDefault(s => s.OBJ_PK == inspection?.INS_Section_FK);
                return new RenamingData(new BaseObjects[]
                {
                    new Project(m_entities.PROJECT.FirstOrDefault()), new Job(Job(inspection?.INS_Job_FK)), new Section(section),
                    new SecInspection(inspection), new SecObservation(observation), new SecObsMM(media),
                });
            }

            public RenamingData Create(NODOBSMM media)
            {
                NODOBS observation = media.NODOBS;
                NODINSP inspection = observation?.NODINSP;
                NODE node = m_entities.Set<NODE>().FirstOrDefault(n => n.OBJ_PK == inspection?.INS_Node_FK);
                return new RenamingData(new BaseObjects[]
                {
                    new Project(m_entities.PROJECT.FirstOrDefault()), new Job(Job(inspection?.INS_Job_FK)), new Node(node),
                    new NodeInspection(inspection), new NodeObservation(observation), new NodeObsMM(media),
                });
            }

            private JOB Job(Guid? key)
            {
                return m_entities.JOB.FirstOrDefault(j => j.JOB_PK == key);
            }
        }
    }
}
