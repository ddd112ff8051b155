/*
 * Record classes for rows of the project and system databases, each a set of column properties on
 * EntityRecord. The few navigation properties find a parent row by its key in the owning context's
 * set; they give null when the record has no context or no row matches. The two media row classes
 * build their file paths through MediaFile.GetPath, and differ only in the object folder they
 * pass, "Sec" or "Nod".
 */
using System;
using System.IO;
using System.Linq;

namespace TORLATIX.ValvaRia.Data.EF
{
    // Project database

    public class PROJECT : EntityRecord
    {
        /// <summary>
        /// The user database takes the first row of this set as the current project.
        /// </summary>
        public Guid PRJ_PK { get; set; }
        public string PRJ_Key { get; set; }
        public string PRJ_Type { get; set; }
        public int? PRJ_Status { get; set; }
        public int? PRJ_Usage { get; set; }
        public Guid? PRJ_DefTemplate_REF { get; set; }
        public string PRJ_MediaSetName { get; set; }
        public string PRJ_Path { get; set; }
        public string PRJ_MetaServerOrPath { get; set; }
        public int? PRJ_MetaAuthentication { get; set; }
        public string PRJ_MetaDatabaseType { get; set; }
        public string PRJ_MetaService { get; set; }
        public string PRJ_MetaDatabase { get; set; }
    }

    public class JOB : EntityRecord
    {
        public Guid JOB_PK { get; set; }
        public string JOB_Key { get; set; }
        public Guid? JOB_DefSectionTpl_REF { get; set; }
        public Guid? JOB_DefLateralTpl_REF { get; set; }
        public Guid? JOB_DefNodeTpl_REF { get; set; }
    }

    public class JOBPOS : EntityRecord
    {
        public Guid POS_PK { get; set; }
        public DateTime? POS_Deleted { get; set; }
    }

    public class OPERATOR : EntityRecord
    {
        public Guid OP_PK { get; set; }
    }

    public class SECTION : EntityRecord
    {
        public Guid OBJ_PK { get; set; }
        public string OBJ_Key { get; set; }
        public string OBJ_Type { get; set; }
        public string OBJ_Street { get; set; }
        public string OBJ_City { get; set; }
        public Guid? OBJ_FromNode_REF { get; set; }
        public Guid? OBJ_ToNode_REF { get; set; }
        public int? OBJ_SortOrder { get; set; }
    }

    /// <summary>
    /// Each inspection points to its section through INS_Section_FK. Renaming finds the section by
    /// matching this key against SECTION.OBJ_PK.
    /// </summary>
    public class SECINSP : EntityRecord
    {
        public Guid INS_PK { get; set; }
        public Guid INS_Section_FK { get; set; }
        public string INS_Key { get; set; }
        public Guid? INS_Job_FK { get; set; }
        public int? INS_InspectionDir { get; set; }
        public Guid? INS_Operator_REF { get; set; }
        public Guid? INS_Present_REF { get; set; }
        public Guid? INS_Template_REF { get; set; }
        public int? INS_SortOrder { get; set; }
    }

    public class SECOBS : EntityRecord
    {
        public Guid OBS_PK { get; set; }
        public Guid OBS_Inspection_FK { get; set; }
        public double? OBS_Distance { get; set; }
        public bool V_OBS_LaserScan { get; set; }

        /// <summary>
        /// This lookup is evaluated again on every read and is not stored. It finds the inspection
        /// whose INS_PK equals OBS_Inspection_FK, and gives null when Context is null or no row
        /// matches.
        /// </summary>
        public SECINSP SECINSP => Context?.Set<SECINSP>().FirstOrDefault(r => r.INS_PK == OBS_Inspection_FK);
    }

    public class SECOBSMM : EntityRecord
    {
        public Guid OMM_PK { get; set; }
        public Guid OMM_Observation_FK { get; set; }
        public string OMM_Type { get; set; }
        public string OMM_FilePath { get; set; }
        public string OMM_FileName { get; set; }
        /// <summary>
        /// Distribution writes the name of the disk the file was placed on here; the tests expect
        /// values such as DISK2.
        /// </summary>
        public string OMM_TargetDisk { get; set; }

        /// <summary>
        /// This is the same uncached lookup, from a media row to its observation by
        /// OMM_Observation_FK. A null result makes renaming's later lookups null as well.
        /// </summary>
        public SECOBS SECOBS => Context?.Set<SECOBS>().FirstOrDefault(r => r.OBS_PK == OMM_Observation_FK);

        /// <summary>
        /// The media file: in its own folder when OMM_FilePath is rooted, else in the project's
        /// section video or picture folder.
        /// </summary>
        public string GetFilePath(string projectPath)
        {
            // Example: projectPath C:\P, type CLI, a relative or null file path and file a.mpg
            // give C:\P\Video\Sec\a.mpg. Type PI1 gives C:\P\Picture\Sec\a.mpg instead.
            return MediaFile.GetPath(projectPath, "Sec", OMM_Type, OMM_FilePath, OMM_FileName);
        }
    }

    public class NODE : EntityRecord
    {
        public Guid OBJ_PK { get; set; }
        public string OBJ_Key { get; set; }
        public string OBJ_Type { get; set; }
        public string OBJ_Street { get; set; }
        public string OBJ_City { get; set; }
        public int? OBJ_SortOrder { get; set; }
    }

    public class NODINSP : EntityRecord
    {
        public Guid INS_PK { get; set; }
        public Guid INS_Node_FK { get; set; }
        public string INS_Key { get; set; }
        public Guid? INS_Job_FK { get; set; }
        public Guid? INS_Operator_REF { get; set; }
        public Guid? INS_Present_REF { get; set; }
        public Guid? INS_Template_REF { get; set; }
        public int? INS_SortOrder { get; set; }
    }

    public class NODOBS : EntityRecord
    {
        public Guid OBS_PK { get; set; }
        public Guid OBS_Inspection_FK { get; set; }
        public double? OBS_Depth { get; set; }
        public bool V_OBS_LaserScan { get; set; }

        public NODINSP NODINSP => Context?.Set<NODINSP>().FirstOrDefault(r => r.INS_PK == OBS_Inspection_FK);
    }

    public class NODOBSMM : EntityRecord
    {
        public Guid OMM_PK { get; set; }
        public Guid OMM_Observation_FK { get; set; }
        public string OMM_Type { get; set; }
        public string OMM_FilePath { get; set; }
        public string OMM_FileName { get; set; }
        public string OMM_TargetDisk { get; set; }

        public NODOBS NODOBS => Context?.Set<NODOBS>().FirstOrDefault(r => r.OBS_PK == OMM_Observation_FK);

        public string GetFilePath(string projectPath)
        {
            // This works like the section case but uses the object folder Nod. For example, a PI1
            // picture n.jpg with a relative path gives <project>\Picture\Nod\n.jpg.
            return MediaFile.GetPath(projectPath, "Nod", OMM_Type, OMM_FilePath, OMM_FileName);
        }
    }

    internal static class MediaFile
    {
        /// <summary>
        /// The caller passes the object folder, so one rule serves both section and node media.
        /// </summary>
        internal static string GetPath(string projectPath, string objectFolder, string type, string filePath, string fileName)
        {
            // A null file path is checked as an empty string and so counts as not rooted. A rooted
            // path such as D:\Media with x.jpg gives D:\Media\x.jpg, and projectPath and type are
            // then ignored.
            if (Path.IsPathRooted(filePath ?? ""))
                return Path.Combine(filePath, fileName);
            // Only the exact type CLI selects Video. Every other type, including null, lower-case
            // "cli" or an unknown code, selects Picture. A relative filePath takes no part in this
            // path.
            return Path.Combine(projectPath, type == "CLI" ? "Video" : "Picture", objectFolder, fileName);
        }
    }

    public class DOCU : EntityRecord
    {
        public Guid DOC_PK { get; set; }
        public string DOC_Key { get; set; }
        public string DOC_Type { get; set; }
        public string DOC_FileName { get; set; }
    }

    public class USRLIST : EntityRecord
    {
        public string LIST_Name { get; set; }
        public string LIST_Item { get; set; }
        public string LIST_Internal { get; set; }
        public int? LIST_SortOrder { get; set; }
    }

    // System database

    public class SYSTPL : EntityRecord
    {
        public Guid TPL_PK { get; set; }
    }

    public class SYSCOL : EntityRecord
    {
        public Guid COL_Template_FK { get; set; }
        public Guid COL_ProgView_FK { get; set; }
        public string COL_Bound_Column { get; set; }
        public string COL_DataSource { get; set; }
    }

    public class PROGVIEW : EntityRecord
    {
        public Guid PV_PK { get; set; }
        public string PV_Key { get; set; }
    }

    public class SYSLIST : EntityRecord
    {
        public string LIST_Name { get; set; }
        public string LIST_Item { get; set; }
        public string LIST_Internal { get; set; }
        public int? LIST_SortOrder { get; set; }
    }

    /// <summary>
    /// SystemDatabase.NewProjectDir fills only PDIR_PK (a new Guid), PDIR_Key and PDIR_Type. Every
    /// nullable field stays null until the caller sets it.
    /// </summary>
    public class PROJDIR : EntityRecord
    {
        public Guid PDIR_PK { get; set; }
        public string PDIR_Key { get; set; }
        public string PDIR_Type { get; set; }
        public int? PDIR_Status { get; set; }
        public int? PDIR_Usage { get; set; }
        public bool? PDIR_GlobalVisible { get; set; }
        public bool? PDIR_WebVisible { get; set; }
        public string PDIR_ServerOrPath { get; set; }
        public string PDIR_Database { get; set; }
        public Guid? PDIR_Workstation_ID { get; set; }
        public string PDIR_DatabaseType { get; set; }
        public int? PDIR_Authentication { get; set; }
        public Guid? PDIR_GUID_REF { get; set; }
        public string PDIR_Owner { get; set; }
        public string PDIR_LastUsedBy { get; set; }
    }
}
