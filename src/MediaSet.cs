using System;
using System.Collections.Generic;
using System.Linq;
using TORLATIX.ValvaRia.Business;
using TORLATIX.ValvaRia.Data.EF;
using TORLATIX.Data;
namespace TORLATIX.ValvaRia.MediaDistribution
{
    /// <summary>
    /// Class representation of media set
    /// </summary>
    [Serializable]
    public class MediaSet
    {
        /// <summary>
        /// Conversion value between bytes and mb
        /// </summary>
        public static double ConvertValue = 1048576.0;

        /// <summary>
        /// Name of the set
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Creation date of the set
        /// </summary>
        public DateTime CreationDate { get; set; }

        /// <summary>
        /// Creator of the set
        /// </summary>
        public string Creator { get; set; }

        /// <summary>
        /// When we are preparing the set we
        /// remeber added project files for the future processing
        /// The project files are added to the media set
        /// not by folder but object search and list collection
        /// In such case, the user would not necessary wants to add
        /// the not foundable objects (in synch with the model)
        /// So, when we processing the set we can learn, what
        /// files we have to add to the set
        /// </summary>
        public string[] ProcessFiles { get; set; }

        /// <summary>
        /// List of media disks
        /// </summary>
        public List<Disk> Disks { get; } = new List<Disk>();
        
        /// <summary>
        /// List of projects defined in the set
        /// </summary>
        public Dictionary<string, ProjectItem> Projects { get; } = new Dictionary<string, ProjectItem>();

        /// <summary>
        /// List of common files, which will be added to
        /// every set (common)
        /// </summary>
        public List<FileItem> SystemFiles { get;  } = new List<FileItem>();

        /// <summary>
        /// Size of the common (system) files
        /// </summary>
        public long SystemSize
        {
            get
            {
                // Sums byte sizes every time it is read; an empty list gives 0.
                return SystemFiles.Sum(r => r.FileSize);
            }
        }

        /// <summary>
        /// System size in MB
        /// </summary>
        public long SystemSizeMB
        {
            get
            {
                // Rounds up to whole MB, so any non-zero size counts as at least 1 MB. Example:
                // 1,048,577 bytes / 1,048,576 = 1.000001, reported as 2 MB. Summing per-file MB
                // values can therefore exceed this total.
                return (long)Math.Ceiling(SystemSize / MediaSet.ConvertValue);
            }
        }

        #region Nested classes

        /// <summary>
        /// One file in a set, with its size, target and the inspection data used when it is renamed
        /// or placed on a disk.
        /// </summary>
        public class FileItem
        {
            public string FilePath { get; set; }
 
            public long FileSize { get; set; }

            /// <summary>
            /// Rounded up per file, the same way as SystemSizeMB; 0 bytes gives 0 MB.
            /// </summary>
            public long FileSizeMB
            { get { return (long)Math.Ceiling(FileSize / MediaSet.ConvertValue); } }

            public DateTime FileDate { get; set; }

            public string Target { get; set; }
            
            public bool FileToLarge { get; set; }

            public bool IsProjectFile { get; set; } = false;

            public bool IsMetaDatabaseFile { get; set; } = false;

            public bool IsLaserScan { get; set; } = false;

            public Guid? ObjectPK { get; set; }

            public string ObjectType { get; set; }

            public string ObjectName { get; set; }

            public Guid MainObjectId { get; set; }

            public string JobName { get; set; }

            public string InspectionName { get; set; }

            public FolderStageType FolderStage { get; set; } = FolderStageType.Ordinary;

            public Guid? InspectionPK { get; set; }

            public string Location1 { get; set; }

            public string Location2 { get; set; }

            public BaseObjects[] DataObjects { get; set; }

            public DateTime? InspectionStartTime { get; set; }

            public DateTime? InspectionStartDate { get; set; }

            public string AfterNaming { get; set; }

            public NODE NodeFrom { get; set; }

            public NODE NodeTo { get; set; }

            public int? InspectionDir { get; set; }

            public string StandardName { get; set; }

            public OPERATOR Operator { get; set; }

            public OPERATOR Present { get; set; }

            public bool IsScanHeader { get; internal set; }

            internal void SetFileInfo(SECOBSMM obsMedia, string projectPath)
            {
                var file = obsMedia.GetFilePath(projectPath);

                SetFileInfo(file);
            }
            internal void SetFileInfo(NODOBSMM obsMedia, string projectPath)
            {
                var file = obsMedia.GetFilePath(projectPath);

                SetFileInfo(file);
            }
            /// <summary>
            /// A missing file leaves FilePath and FileDate unchanged, so callers must not treat a
            /// call as proof the path was set. FileDate takes the creation time, not the last write
            /// time.
            /// </summary>
            internal void SetFileInfo(string file)
            {
                var fileInfo = new System.IO.FileInfo(file);

                if (!fileInfo.Exists)
                    return;

                FileDate = fileInfo.CreationTime;
                FilePath = file;
            }
        }
        /// <summary>
        /// One project in the set; its files are kept in separate dictionaries by kind, and only
        /// some of them feed the size totals below.
        /// </summary>
        public class ProjectItem 
        {
            public string PROJ_ID { get; set; }
            
            public string PROJ_Name { get; set; }

            public string PROJ_OrigName { get; set; }

            public long PROJ_Size { get; set; }

            public long PROJ_SizeMB
            {
                get
                {
                    return (long)Math.Ceiling(PROJ_Size / MediaSet.ConvertValue);
                }
            }

            public string PROJ_Root { get; set; }

            public bool PROJ_Disperse { get; set; }

            public bool PROJ_Filtered { get; set; }
            
            public bool PROJ_IncludeAllDocuments { get; set; }

            public DatabaseType PROJ_DbType { get; set; }


            /// <summary>
            /// Internal and started empty, so every project owns its own instance.
            /// </summary>
            internal MainObjectMediaSet ObjectsMedia { get; set; } = new MainObjectMediaSet();

            public Dictionary<string, FileItem> ProjectFiles { get; set; } = new Dictionary<string, FileItem>();

            public Dictionary<string, FileItem> PictureFiles { get; set; } = new Dictionary<string, FileItem>();

            /// <summary>
            /// Get-only, so the dictionary can be filled but never replaced, unlike ProjectFiles
            /// and PictureFiles.
            /// </summary>
            public Dictionary<string, FileItem> VideoFiles { get; } = new Dictionary<string, FileItem>();

            public Dictionary<string, FileItem> OtherFiles { get; } = new Dictionary<string, FileItem>();
            
            public Dictionary<string, FileItem> LightViewerFiles { get; } = new Dictionary<string, FileItem>();

            /// <summary>
            /// List of disks project ID (project is dispersed to)
            /// </summary>
            public List<string> DisperseTo { get; } = new List<string>();

            public long ProjectSize
            {
                // Counts only ProjectFiles; PROJ_Size is a separate stored value and is not kept
                // in step with this sum.
                get { return ProjectFiles.Sum(r => r.Value.FileSize); }
            }

            public long PictureSize
            {
                get { return PictureFiles.Sum(r => r.Value.FileSize); }
            }

            public long LightViewerDataSize
            {
                get
                {
                    return LightViewerFiles.Values.Sum(r => r.FileSize);
                }
            }
        }
        /// <summary>
        /// A target disk; Size is held as given and nothing here checks it against the files placed
        /// on it.
        /// </summary>
        public class Disk
        {
            public string Name { get; set; }

            public long Size { get; set; }

            public string Folder { get; set; }

            public List<FileItem> Files { get; } = new List<FileItem>();
        }
        #endregion
    }
}
