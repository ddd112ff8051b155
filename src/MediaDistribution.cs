using TORLATIX.Data;
using TORLATIX.Core;
using TORLATIX.Core.Logs;
using MessageDialogs = TORLATIX.Core.UI.MessageDialogs;
using TORLATIX.ValvaRia.Business;
using TORLATIX.ValvaRia.CommonBase;
using TORLATIX.ValvaRia.Database;
using TORLATIX.ValvaRia.Data.EF;
using TORLATIX.ValvaRia.MediaRenaming;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TORLATIX.ValvaRia.MediaDistribution
{
  /// <summary>
  /// Holds the packing state for one run. Distribute does not reset the disk counter, the used
  /// template list or the cache of created folders. A second call on the same instance therefore
  /// continues the disk numbering and keeps the templates and folders gathered before.
  /// </summary>
  public class MediaDistribution : BaseMediaDistribution
  {
    /// <summary>
    /// Key scope passed to Core.Translation.Msg for the messages shown to the user.
    /// </summary>
    private const String CLASS_NAME       = "TORLATIX.ValvaRia.MediaDistribution.MediaDistribution";

    /// <summary>
    /// Prefix of disk folder names: the n-th disk opened in a run is DISK plus n, e.g. DISK1 or
    /// DISK2. The same name is used for the marker file inside that folder and at the start of
    /// index lines.
    /// </summary>
    private const String MEDIA_NAME       = "DISK";
    
    /// <summary>
    /// Serves two purposes: it is the name part of the error and process log files, and it is the
    /// marker word that GetSystemFiles looks for in autorun file paths.
    /// </summary>
    private const String MEDIADISTRIBUTION = "MediaDistribution";

    /// <summary>
    /// Root folder for program files on each disk. The targets of system files start with it, e.g.
    /// System\ProgramFiles\TORLATIX\Assemblies.
    /// </summary>
    private const String MEDIA_DIR_SYSTEM   = "System";
    /// <summary>
    /// Target prefix for the CleverScan program files. The light viewer step decides whether those
    /// files were already added by checking SystemFiles targets against this prefix.
    /// </summary>
    private const String MEDIA_DIR_CLEVERSCAN   = @"System\CleverScan";
    private const String MEDIA_DIR_PROGRAMS = @"ProgramFiles\TORLATIX";
    /// <summary>
    /// Disk subfolder that holds the projects. Pass two opens the destination database under
    /// &lt;disk&gt;\Projects\&lt;project&gt;\DB.
    /// </summary>
    private const String MEDIA_DIR_PROJECTS = "Projects";
    private const String MEDIA_DIR_DATA     = @"ProgramData\TORLATIX";
    /// <summary>
    /// GetSystemFiles places it at System\ProgramFiles\TORLATIX\dataroot.vx on every disk.
    /// </summary>
    private const String DATAROOT_NAME         = "dataroot.vx";                           // Name of dataroot.vx file which is to put into disk(demo) system directory
    /// <summary>
    /// When the autorun folder holds this config, its file becomes the source of the installed
    /// config's item, which keeps the installed target path; see GetSystemFiles.
    /// </summary>
    private const String VX_CONFIG_NAME = "ValvaRiaVX.exe.config";

    /// <summary>
    /// Type string passed to OnDispatcher to have the light viewer data built.
    /// </summary>
    private const string LIGHT_VIEWER_DISTRIBUTION_TYPE = "DISTRIBUTE_LIGHT_VIEWER";
    /// <summary>
    /// File names left out when collecting system files from the fixed folder list. Matching is by
    /// the end of the path and is case sensitive.
    /// </summary>
    private String[] FILES_TO_EXCLUDE = new string[]{"Lucity.conf", "Cityworks.conf"};

    //***************************************************************
    // Data Member
    //***************************************************************

    private ProcessLogger m_mediaLogger  = null;
    /// <summary>
    /// Label of the current progress step. The recursive Distribute saves it and restores it around
    /// system and project file copies, so the outer step's label comes back after them.
    /// </summary>
    private String m_distributeText = null;


    /// <summary>
    /// Primary keys of the templates referenced by any distributed project, collected in pass one
    /// across all projects. CleanSysDb deletes every other template from each copied WCSYS.DB3 and
    /// reports any key in this list that it cannot find as an error.
    /// </summary>
    private List<Guid> m_usedTemplates = new List<Guid>();
    private Dictionary<string, MediaSet.FileItem> m_laserScans = new Dictionary<string, MediaSet.FileItem>();


    /// <summary>
    /// Logger handed to the renaming data creator in the packing Distribute.
    /// </summary>
    private ILogger _logger=Logger.Get<BaseMediaDistribution>(VXComponent.MediaRenaming);
    /// <summary>
    /// Renaming provider, created anew for each project in pass two when ExecuteRenaming is set. It
    /// must exist before the packing Distribute renames any media.
    /// </summary>
    private MediaNameProvider _fileNameProvider = null;


    /// <summary>
    /// Destination folders already created in this run, so that each folder is created only once. A
    /// folder is added only when the source file for it exists.
    /// </summary>
    private HashSet<string> m_directrories = new HashSet<string>();

    //***************************************************************
    // Properties
    //***************************************************************

    public string RenamingPattern { get; set; }

    /// <summary>
    /// When set, media files get a new name from RenamingPattern as they are copied, and the new
    /// name is written to the record in the database copy.
    /// </summary>
    public bool ExecuteRenaming { get; set; }

    /// <summary>
    /// Input set of projects and disks. Distribute fills in its SystemFiles, Disks and per-project
    /// file maps.
    /// </summary>
    public MediaSet MediaSet { get; set; }

    /// <summary>
    /// Number of the disk being filled. 0 means no disk has been opened yet, which makes the next
    /// copied file open DISK1.
    /// </summary>
    private int m_currentDiskNumber = 0;
    private MediaSet.Disk m_currentDisk = null;
    /// <summary>
    /// Bytes copied onto the current disk, including its marker file. Reset to 0 whenever a new
    /// disk is opened.
    /// </summary>
    private long m_dstDiskUsedSize = 0;
    /// <summary>
    /// Folder of the current disk, m_mediaFolder\DISKn. It stays null until the first disk exists;
    /// pass two and DistributeLightViewerFiles test for that.
    /// </summary>
    private string m_dstDiskFolder = null;
    /// <summary>
    /// Connection to the database copy on the destination disk. It is open only while one project
    /// is distributed in pass two, and it is closed at the end of that project or by the cleanup
    /// after a failure.
    /// </summary>
    private DataConnector m_userConn = null;

    /// <summary>
    /// Code of the media type, shown in DestinationInfo: 1 CDROM, 2 DVD, 3 Blu-ray, 11 fixed disk,
    /// 12 unlimited disk, 21 web. Packing does not read it; packing uses MediaSize only.
    /// </summary>
    private int m_mediaType = 0;
    public int MediaType
    {
      get { return m_mediaType; }
      set { m_mediaType = value; }
    }

    /// <summary>
    /// Capacity of one disk in bytes, compared directly with file lengths. Any file of this size or
    /// more is flagged FileToLarge and is not copied by the packing Distribute.
    /// </summary>
    public long MediaSize { get; set; }

    /// <summary>
    /// Bytes still free on the current disk. Example: a 700 MB capacity with 650 MB used leaves 50
    /// MB.
    /// </summary>
    private long RemainingSize { get { return this.MediaSize - m_dstDiskUsedSize; } }


    /// <summary>
    /// Set by Distribute to mediaFolder\mediaSetName. Every disk folder and the index file are
    /// created inside it.
    /// </summary>
    private String m_mediaFolder = null;
    public String MediaFolder
    {
      get { return m_mediaFolder; }
      set { m_mediaFolder = value; }
    }

    /// <summary>
    /// When set, each project's files start on a new disk, because pass two passes this value as
    /// the newDisk flag for project files.
    /// </summary>
    public Boolean SeparateProjects { get; set; }

    public Boolean RegisterMediaSet { get; set; }

    private Int64 m_sizePerMedia = 0;
    public Int64 SizePerMedia
    {
      get { return m_sizePerMedia; }
      set { m_sizePerMedia = value; }
    }

    /// <summary>
    /// Expected number of disks. SourceInfo sets it as an estimate; it is only logged.
    /// </summary>
    private Int64 m_neededMedias = 0;
    public Int64 NeededMedias
    {
      get { return m_neededMedias; }
      set { m_neededMedias = value; }
    }

    private Int64 m_freeDiskspace = 0;
    public Int64 FreeDiskspace
    {
      get { return m_freeDiskspace; }
      set { m_freeDiskspace = value; }
    }

    /// <summary>
    /// Folder that GetSystemFiles scans for autorun files, dataroot.vx and a replacement program
    /// config.
    /// </summary>
    public String AutorunFolder { get; set; }

    /// <summary>
    /// Set during packing when a file was too large for any disk and was left out. Cleared before
    /// the projects are prepared.
    /// </summary>
    public Boolean FileOverrun { get; set; }

    /// <summary>
    /// Switches to a light viewer set: system files come from LightViewerPath, OnDispatcher builds
    /// data files for each project, and UpdateViewerProject is not run. GetLightViewerDataFiles can
    /// clear this flag during a run.
    /// </summary>
    public Boolean DistributeAsLightVersion { get; set; }
    /// <summary>
    /// Folder whose whole tree becomes the System folder of a light viewer set.
    /// </summary>
    public String LightViewerPath { get; set; }
    /// <summary>
    /// Folder of the CleverScan program files. They are copied to System\CleverScan in a light
    /// viewer set when a project has an export.x3d file.
    /// </summary>
    public String CleverScanPath { get; set; }

    /// <summary>
    /// Static hook shared by all instances. GetLightViewerDataFiles calls it to build the light
    /// viewer data; with no hook set, a light viewer run stops at that step. The setter replaces
    /// the whole delegate.
    /// </summary>
    protected static event Core_OnDispatcher m_onDispatcher;
    public static Core_OnDispatcher OnDispatcher
    {
      get { return m_onDispatcher; }
      set { m_onDispatcher = value; }
    }

    /// <summary>
    /// Builds a block of labeled lines from info, which needs at least three entries (process,
    /// directory and version), followed by the method name and the simulation flag.
    /// </summary>
    private string ProcessInfo(string method, String[] info, String newLine = "\r\n")
    {
      string text = "";
      text += "Process            = "+info[0]+newLine;
      text += "Process directory  = "+info[1]+newLine;
      text += "Process version    = "+info[2]+newLine;
      text += "Process method     = "+method+newLine;
      text += "Simulation activ   = "+m_simulationMode.ToString()+newLine;
      return text;
    }
    
    /// <summary>
    /// Lists the projects marked for dispersal with their roots and sums their PROJ_Size. As a side
    /// effect it sets NeededMedias, so it must run before DestinationInfo, which prints that
    /// estimate. With projects present but none marked, no project line is written.
    /// </summary>
    private string SourceInfo(String newLine="\r\n")
    {
      string text = "";
      long size = 0;
      if (MediaSet.Projects.Count > 0)
      {
        bool first = true;
        foreach(var project in MediaSet.Projects.Where(r=>r.Value.PROJ_Disperse))
        {
          if(first)
          {
            text += "Project(s)         = "+project.Value.PROJ_Name+" ("+project.Value.PROJ_Root+")"+newLine;
            first = false;
          }
          else
          {
            text += "                   = "+project.Value.PROJ_Name+" ("+project.Value.PROJ_Root+")"+newLine;
          }
          size = size+project.Value.PROJ_Size;
        }
      }
      else
      {
        text += "Project(s)         = <none>"+newLine;
      }
      // The summed size is converted with MediaSet.ConvertValue and rounded up before it is
      // printed as MB.
      text += "Expected Size      = "+ (Int64)Math.Ceiling(size / MediaSet.ConvertValue)+" MB"+newLine;

      // Estimate with 25 percent headroom. Example: 1000 MB of projects on 700 MB disks gives 1.25
      // × 1000 / 700 ≈ 1.79, rounded up to 2. Projects without PROJ_Disperse add nothing.
      NeededMedias = (Int64)Math.Ceiling(1.25 * size / this.MediaSize);

      return text;
    }
    
    /// <summary>
    /// Describes the target for the log header, using the field values as they are at the moment of
    /// the call.
    /// </summary>
    private string DestinationInfo(string destination, String newLine="\r\n")
    {
      string text = "";
      text += "Media Set Name     = "+destination+newLine;

      switch (m_mediaType)
      {
        case 1:  text += "Media Type         = CDROM"+newLine;             break;
        case 2:  text += "Media Type         = DVD"+newLine;               break;
        case 3:  text += "Media Type         = Blueray Disk" + newLine;     break;
        case 11: text += "Media Type         = Disk (Fixed)"+newLine;      break;
        case 12: text += "Media Type         = Disk (Unlimited)"+newLine;  break;
        case 21: text += "Media Type         = Web"+newLine;               break;
        default: text += "Media Type         = <unknown>"+newLine;         break;
      }
      text += "Media Size         = "+(Int64)Math.Ceiling(this.MediaSize / MediaSet.ConvertValue)+" MB"+newLine;
      text += "Needed Medias      = "+m_neededMedias.ToString()+" (expected)"+newLine;
      text += "Media Folder       = "+m_mediaFolder+newLine;
      text += "Separate projects  = "+SeparateProjects.ToString()+newLine;
      text += "Register Media Set = "+RegisterMediaSet.ToString()+newLine;
      
      return text;
    }

    /// <summary>
    /// Writes a count line and a Begin marker at the given indent level. End writes the matching
    /// closing lines; both log through WriteLog.
    /// </summary>
    private void Begin(int ident, string text, int count)
    {
      String i = BaseReaderWriter.Ident(ident);

      this.WriteLog(i+text+" −► "+count.ToString()+" entries found.");
      this.WriteLog(i+"Begin");
    }
    
    /// <summary>
    /// Writes the End marker, then the converted and error counts, then an empty line.
    /// </summary>
    private void End(int ident, string text, int count, int error)
    {
      String i = BaseReaderWriter.Ident(ident);

      this.WriteLog(i+"End");
      this.WriteLog(i+text+" −► "+count.ToString()+" entries converted, "+error.ToString()+" error happpens.");
      this.WriteLog("");
    }

    //******************************************************************************************
    // Distribute()
    //******************************************************************************************
    
    public Boolean Distribute(String mediaSetName, String mediaFolder)
    {
      // Runs the whole distribution and returns m_errorHappens, so true means errors occurred. The
      // error log is opened first and closed last. The process log, the index and all copying run
      // only when CoreLib.CreateDirectory reports success for the set folder.
      m_errorHappens = false;
      m_startTime = DateTime.Now;

      this.ProgressMessage("MediaDistribution("+mediaSetName+"): Begin...\n", Color.Green, FontStyle.Bold);
      
      // The error log is written under m_protocolRoot and named from the set name. Its header
      // calls SourceInfo before DestinationInfo, so the estimate of needed media is already filled
      // when it is printed.
      ErrorLogger errLogger = this.OpenErrorLogger(Path.Combine(m_protocolRoot, ErrorLogger.CreateFileName(mediaSetName, MEDIADISTRIBUTION)));
      errLogger.WriteProcessInfo("TORLATIX.ValvaRia.MediaDistribution", ValvaRiaMediaDistribution.AssemblyInfo[1],
                                                        ValvaRiaMediaDistribution.AssemblyInfo[2], "MediaDistribution[.Distribute()]");    
      errLogger.WriteSourceInfo(null, null, null, null, null, SourceInfo("\r\n"));
      errLogger.WriteDestinationInfo(null, null, null, null, null, DestinationInfo(mediaSetName, "\r\n"));
      errLogger.WriteLine();
      
      errLogger.WriteTextLine("Process starts at "+m_startTime.ToString());
      errLogger.WriteNewLine();
      
      // All disks of this set live under mediaFolder\mediaSetName. If this folder cannot be
      // created, the run goes straight to closing the error log.
      m_mediaFolder  = Path.Combine(mediaFolder, mediaSetName);
      if(CoreLib.CreateDirectory(m_mediaFolder, false))
      {
        ProcessLogger processLogger = this.OpenProcessLogger(Path.Combine(m_protocolRoot, ProcessLogger.CreateFileName(mediaSetName, MEDIADISTRIBUTION)));
        processLogger.WriteProcessInfo("TORLATIX.ValvaRia.MediaDistribution", ValvaRiaMediaDistribution.AssemblyInfo[1],
                                                        ValvaRiaMediaDistribution.AssemblyInfo[2], "MediaDistribution[.Distribute()]");    
        processLogger.WriteSourceInfo(null, null, null, null, null, SourceInfo("\r\n"));
        processLogger.WriteDestinationInfo(null, null, null, null, null, DestinationInfo(mediaSetName, "\r\n"));
        processLogger.WriteLine();
        
        processLogger.WriteTextLine("Process starts at "+m_startTime.ToString());
        processLogger.WriteNewLine();

        // The index lists each disk's folder, every copied project item with its size and object
        // data, and each disk's final used bytes. It is written in the set folder and copied to
        // every disk at the end.
        String indexFilename = Path.Combine(m_mediaFolder, mediaSetName+".Index.txt");
        
        m_mediaLogger = new ProcessLogger();
        m_mediaLogger.OpenWriter(indexFilename, true);
        
        // Records the error log file path on the media set.
        this.MediaSet.ProcessFiles = new string[] { m_errorLogger.WriterFilePath }; 

        if (DistributeAsLightVersion)
        {
          //Files of Light Viewer are in one folder already, so System Root is representing this with different name.
          GetSystemFilesOfLightViewer();
        }
        else
        {
          MediaSet.FileItem vxConfig;
          // The fixed program and data folders are collected first, then the autorun folder is
          // scanned. The config item found by the first call is needed by the second, which puts
          // the autorun config in as its source.
          GetSystemFilesFromList(MEDIA_DIR_SYSTEM, this.MediaSet.SystemFiles, out vxConfig);

          GetSystemFiles(this.AutorunFolder, "", this.MediaSet.SystemFiles, vxConfig);
        }
        
        FileOverrun = false;

        // Pass one: for every project marked for dispersal, the file maps are built; nothing is
        // copied to a disk yet.
        foreach (var projectItem in this.MediaSet.Projects.Where(r=>r.Value.PROJ_Disperse))
        {
          //Preparing Documents
          // Only a root that holds OrigName shows where the original project is.
          if (projectItem.Value.PROJ_IncludeAllDocuments && projectItem.Value.PROJ_Root.IndexOf(projectItem.Value.PROJ_OrigName) >= 0)
          {
            // The source path of Docu is the part of PROJ_Root up to PROJ_OrigName, then
            // OrigName\Misc\Docu.
            string docuDbPath = Path.Combine(
              Path.Combine(
                projectItem.Value.PROJ_Root.Substring(0,
                  projectItem.Value.PROJ_Root.IndexOf(projectItem.Value.PROJ_OrigName)),
                projectItem.Value.PROJ_OrigName),
              @"Misc\Docu");
            // The documents are copied into the project's own Misc\Docu, where GetOtherFiles later
            // picks them up with the other Misc files. Example: root D:\Out\Alpha_F with original
            // name Alpha gives the source D:\Out\Alpha\Misc\Docu.
            var docuMediaPath = Path.Combine(projectItem.Value.PROJ_Root, @"Misc\Docu");

            GetAllDocuments(docuDbPath, docuMediaPath);
          }

          // Name of the project folder. Every project target starts with it, e.g.
          // Alpha\Video\Sec\clip.mpg.
          String projName = Path.GetFileName(projectItem.Value.PROJ_Root);

          ProgressMessage("Preparing Project ["+projectItem.Value.PROJ_Name+", "+projectItem.Value.PROJ_SizeMB.ToString()+" MB]...", Color.Yellow, FontStyle.Bold); 
          ProgressMessage("\n", Color.Black, FontStyle.Regular);
          
          //--------------------------------------  
          // copy db to destination drive
          //--------------------------------------  
          string tmpDbPath = string.Empty;
          string dbFolder = Path.Combine(projectItem.Value.PROJ_Root, "DB");
          // A database on a different drive root than the media folder is first copied into
          // tempDbFolder inside the set folder and opened from there. File.Copy is called without
          // overwrite, so a file left in that folder with the same name throws.
          if (new DirectoryInfo(dbFolder).Root.FullName != new DirectoryInfo(mediaFolder).Root.FullName)
          {
            tmpDbPath = Path.Combine(mediaFolder, mediaSetName, "tempDbFolder");
            if (!Directory.Exists(tmpDbPath)) Directory.CreateDirectory(tmpDbPath);
            foreach (var fileName in Directory.GetFiles(dbFolder))
            {
              File.Copy(fileName, Path.Combine(tmpDbPath, new FileInfo(fileName).Name));
            }
            // From here on the local copy is used. The temporary folder is deleted once the
            // database has been closed.
            dbFolder = tmpDbPath;
          }
          //--------------------------------------  

          using(DataConnector userConn = new DataConnector(projectItem.Value.PROJ_DbType, dbFolder, projectItem.Value.PROJ_Name))
          {
            // The user database works on a second connector built on userConn. The using blocks
            // release both before the temporary folder is removed.
            using (UserDatabase userDatabase = new UserDatabase(new DataConnector(userConn, "WCUSER", true)))
            {
              userDatabase.ChangeTracking(true);

              ValvaRia.Business.Project project = userDatabase.CurrentProject();
              
              // If the current project is not valid, all media and template collection and all
              // file scans are skipped for this project, so none of its files are distributed.
              if (BaseObjects.IsValid(project))
              {
                // Jobs, operators and nodes are loaded once and then searched in memory for each
                // media row.
                ValvaRia.Data.EF.JOB[]   jobs   = userDatabase.JOBS();
                ValvaRia.Data.EF.OPERATOR[] operators = userDatabase.OPERATORS();
                ValvaRia.Data.EF.NODE[]  nodes  = userDatabase.NODES();
                               
                try
                { 
                  // This is an inner join of sections, inspections, observations and media.
                  // Sections with no observation media give no rows. An error in the block is
                  // logged, and the section media for the project is then incomplete.
                  var sectionInfos = userDatabase.SECTIONS("", "T0.OBJ_SortOrder", 0, 0).Join(userDatabase.SECINSPS("", "T0.INS_SortOrder", 0, 0), r1 => r1.OBJ_PK, r2 => r2.INS_Section_FK, (r1, r2) => new { r1, r2 })
                     .Join(userDatabase.SECOBSS("", "T0.OBS_Distance", 0, 0), r1 => r1.r2.INS_PK, r3 => r3.OBS_Inspection_FK, (r1, r3) => new { r1, r3 })
                     .Join(userDatabase.SECOBSMMS(), r2 => r2.r3.OBS_PK, r4 => r4.OMM_Observation_FK, (r2, r4) => new { section = r2.r1.r1, inspection = r2.r1.r2, observation = r2.r3, obsMM = r4 });
                  
                  // Each row is one media record. A section with several media gives several rows,
                  // and each becomes its own item.
                  foreach(var secMedia in sectionInfos)
                  {
                    MediaSet.FileItem fileInfo = new MediaSet.FileItem();
                    
                    // ObjectPK marks a media record that still has to be updated. The packing
                    // Distribute clears it after writing the target disk, so each record is
                    // updated once even when the same item sits in several lists.
                    fileInfo.ObjectPK = secMedia.obsMM.OMM_PK;
                    // Laterals keep the type LAT; every other section type becomes SEC. The type
                    // later selects the section media table in the packing Distribute and the
                    // folder name in the picture and video scans.
                    fileInfo.ObjectType = secMedia.section.OBJ_Type == "LAT" ? "LAT" : "SEC";
                    fileInfo.ObjectName = secMedia.section.OBJ_Key;
                    // MainObjectId groups the media of one section, so that the packing pass can
                    // size them and start them on one disk.
                    fileInfo.MainObjectId = secMedia.section.OBJ_PK;
                    fileInfo.InspectionName = secMedia.inspection.INS_Key;
                    fileInfo.FilePath = secMedia.obsMM.OMM_FilePath;
                    fileInfo.Location1 = (secMedia.section.OBJ_Street ?? "").AddWithoutNull(", ", secMedia.section.OBJ_City);
                    
                    ValvaRia.Data.EF.JOB job = null;
                    if (secMedia.inspection.INS_Job_FK != null)
                    {
                      job = Array.Find(jobs, j => j.JOB_PK == secMedia.inspection.INS_Job_FK.Value);
                      // Array.Find returns null when the job is not found; the media then has no
                      // job name.
                      fileInfo.JobName = job?.JOB_Key;
                    }
                    
                    fileInfo.InspectionDir = secMedia.inspection.INS_InspectionDir;

                    // Lookups for nodes and operators that find no match leave the field null.
                    if (secMedia.section.OBJ_FromNode_REF != null)
                      fileInfo.NodeFrom = Array.Find(nodes,  o => o.OBJ_PK == secMedia.section.OBJ_FromNode_REF.Value);
                    
                    if (secMedia.section.OBJ_ToNode_REF != null)
                      fileInfo.NodeTo = Array.Find(nodes,  o => o.OBJ_PK == secMedia.section.OBJ_ToNode_REF.Value);
                    
                    if (secMedia.inspection.INS_Operator_REF != null)
                      fileInfo.Operator = Array.Find(operators,  o => o.OP_PK == secMedia.inspection.INS_Operator_REF.Value);
                    
                    if (secMedia.inspection.INS_Present_REF != null)
                      fileInfo.Present = Array.Find(operators,  o => o.OP_PK == secMedia.inspection.INS_Present_REF.Value);

                    // Business objects for the whole chain, from the project down to the media
                    // record.
                    fileInfo.DataObjects = new TORLATIX.ValvaRia.Business.BaseObjects[] 
                    {project,
                     new Job(job),
                     new Section(secMedia.section),
                     new SecInspection(secMedia.inspection),
                     new SecObservation(secMedia.observation),
                     new SecObsMM(secMedia.obsMM) };
                    
                    // Only CLI (video), PI1 to PI6 (pictures) and SCA (scan header) become files
                    // here. LSC and any other type are dropped.
                    switch(secMedia.obsMM.OMM_Type)
                    {
                      case "CLI":
                        // A rooted path gives an absolute target keyed by that full path;
                        // GetVideoFiles can match it against a scanned file's full name and then
                        // replaces it with a project-relative target. A relative path is placed
                        // under the project's Video\Sec folder and may carry laser scan data.
                        if (Path.IsPathRooted(secMedia.obsMM.OMM_FilePath))
                          fileInfo.Target = Path.Combine(secMedia.obsMM.OMM_FilePath, secMedia.obsMM.OMM_FileName);
                        else
                        {
                          fileInfo.Target = Path.Combine(projName, "Video", "Sec", secMedia.obsMM.OMM_FileName);
                          fileInfo.IsLaserScan = secMedia.observation.V_OBS_LaserScan;
                        }
                        
                        // The maps are keyed by the upper-case target, so the first record for a
                        // target wins. The item still goes into the object's media list either
                        // way.
                        if(!projectItem.Value.VideoFiles.ContainsKey(fileInfo.Target.ToUpperInvariant()))
                        {
                          projectItem.Value.VideoFiles.Add(fileInfo.Target.ToUpperInvariant(), fileInfo);
                        }


                        // Every collected item also goes into ObjectsMedia, which the packing pass
                        // walks object by object.
                        projectItem.Value.ObjectsMedia.AddFile(fileInfo);
                        
                        break;
                      case "PI1":
                      case "PI2":
                      case "PI3":
                      case "PI4":
                      case "PI5":
                      case "PI6":
                        // Same placement rule as for videos, under Picture\Sec.
                        fileInfo.Target = Path.IsPathRooted(secMedia.obsMM.OMM_FilePath) ? Path.Combine(secMedia.obsMM.OMM_FilePath, secMedia.obsMM.OMM_FileName) : Path.Combine(projName, "Picture", "Sec", secMedia.obsMM.OMM_FileName);
                        if(!projectItem.Value.PictureFiles.ContainsKey(fileInfo.Target.ToUpperInvariant()))
                        {
                          projectItem.Value.PictureFiles.Add(fileInfo.Target.ToUpperInvariant(), fileInfo);
                        }

                        projectItem.Value.ObjectsMedia.AddFile(fileInfo);
                        
                        break;
                      case "SCA":
                        // The target of a scan header names its scan folder. The packing pass only
                        // records the target disk for a scan header. GetOtherFiles later looks up
                        // scan folders in ScanObjectLinks to attach their files to this object.
                        fileInfo.Target = Path.Combine(projName, "Module", "ScanEx", secMedia.obsMM.OMM_FilePath);
                        fileInfo.IsScanHeader = true;
                        fileInfo.FolderStage = FolderStageType.Default;

                        projectItem.Value.ObjectsMedia.AddScanLink(fileInfo);

                        projectItem.Value.ObjectsMedia.AddFile(fileInfo);

                        break;

                      case "LSC":
                        break;
                    }
                  }
                }
                catch (Exception ex)
                {
                  // A failing query or row stops the rest of the section media for this project;
                  // node media are still collected.
                  WriteErrorText("Section media of project ["+projectItem.Value.PROJ_Name+"] could not be collected.", ex);
                }

                try
                { 
                  // The same inner join for nodes, inspections, observations and media. Here the
                  // observations are ordered by depth.
                  var nodeInfos = userDatabase.NODES("", "T0.OBJ_SortOrder", 0, 0).Join(userDatabase.NODINSPS("", "T0.INS_SortOrder", 0, 0), r1 => r1.OBJ_PK, r2 => r2.INS_Node_FK, (r1, r2) => new { r1, r2 })
                             .Join(userDatabase.NODOBSS("", "T0.OBS_Depth", 0, 0), r1 => r1.r2.INS_PK, r3 => r3.OBS_Inspection_FK, (r1, r3) => new { r1, r3 })
                             .Join(userDatabase.NODOBSMMS(), r2 => r2.r3.OBS_PK, r4 => r4.OMM_Observation_FK, (r2, r4) => new { node = r2.r1.r1, inspection = r2.r1.r2, observation = r2.r3, obsMM = r4 });
                  
                  foreach(var nodMedia in nodeInfos)
                  {
                    MediaSet.FileItem fileInfo = new MediaSet.FileItem();
                    
                    fileInfo.ObjectPK = nodMedia.obsMM.OMM_PK;
                    // Node media keep the node's own type. In the packing pass the types NOD, CON,
                    // REG, BLD and LNO select the node media table.
                    fileInfo.ObjectType = nodMedia.node.OBJ_Type;
                    fileInfo.ObjectName = nodMedia.node.OBJ_Key;
                    fileInfo.MainObjectId = nodMedia.node.OBJ_PK;
                    fileInfo.InspectionName = nodMedia.inspection.INS_Key;
                    fileInfo.FilePath = nodMedia.obsMM.OMM_FilePath;
                    fileInfo.Location1 = (nodMedia.node.OBJ_Street ?? "").AddWithoutNull(", ", nodMedia.node.OBJ_City);
                    
                    ValvaRia.Data.EF.JOB job = null;
                    if (nodMedia.inspection.INS_Job_FK != null)
                    {
                      job = Array.Find(jobs, j => j.JOB_PK == nodMedia.inspection.INS_Job_FK.Value);
                      fileInfo.JobName = job?.JOB_Key;
                    }
                    
                    if (nodMedia.inspection.INS_Operator_REF != null)
                      fileInfo.Operator = Array.Find(operators,  o => o.OP_PK == nodMedia.inspection.INS_Operator_REF.Value);
                    
                    if (nodMedia.inspection.INS_Present_REF != null)
                      fileInfo.Present = Array.Find(operators,  o => o.OP_PK == nodMedia.inspection.INS_Present_REF.Value);

                    fileInfo.DataObjects = new TORLATIX.ValvaRia.Business.BaseObjects[] 
                    {project,
                     new Job(job),
                     new Node(nodMedia.node),
                     new NodeInspection(nodMedia.inspection),
                     new NodeObservation(nodMedia.observation),
                     new NodeObsMM(nodMedia.obsMM) };
                    
                    switch(nodMedia.obsMM.OMM_Type)
                    {
                      case "CLI":
                        if (Path.IsPathRooted(nodMedia.obsMM.OMM_FilePath))
                          fileInfo.Target = Path.Combine(nodMedia.obsMM.OMM_FilePath, nodMedia.obsMM.OMM_FileName);
                        else
                        {
                          fileInfo.Target = Path.Combine(projName, "Video", "Nod", nodMedia.obsMM.OMM_FileName);
                          fileInfo.IsLaserScan = nodMedia.observation.V_OBS_LaserScan;
                        }
                        
                        if(!projectItem.Value.VideoFiles.ContainsKey(fileInfo.Target.ToUpperInvariant()))
                        {
                          projectItem.Value.VideoFiles.Add(fileInfo.Target.ToUpperInvariant(), fileInfo);
                        }


                        projectItem.Value.ObjectsMedia.AddFile(fileInfo);

                        break;
                      case "PI1":
                      case "PI2":
                      case "PI3":
                      case "PI4":
                      case "PI5":
                      case "PI6":
                        fileInfo.Target = Path.IsPathRooted(nodMedia.obsMM.OMM_FilePath) ? Path.Combine(nodMedia.obsMM.OMM_FilePath, nodMedia.obsMM.OMM_FileName) : Path.Combine(projName, "Picture", "Nod", nodMedia.obsMM.OMM_FileName);
                        if(!projectItem.Value.PictureFiles.ContainsKey(fileInfo.Target.ToUpperInvariant()))
                        {
                          projectItem.Value.PictureFiles.Add(fileInfo.Target.ToUpperInvariant(), fileInfo);
                        }

                        projectItem.Value.ObjectsMedia.AddFile(fileInfo);

                        break;
                      case "SCA":
                        fileInfo.Target = Path.Combine(projName, "Module", "ScanEx", nodMedia.obsMM.OMM_FilePath);
                        fileInfo.FolderStage = FolderStageType.Default;
                        fileInfo.IsScanHeader = true;
                        
                        projectItem.Value.ObjectsMedia.AddScanLink(fileInfo);

                        projectItem.Value.ObjectsMedia.AddFile(fileInfo);

                        break;
                      // CleverScan media build both the target and the source from the project's
                      // Module\CleverScan folder, so the item is complete without a folder scan.
                      // It goes to OtherFiles and to the node's media; GetOtherFiles skips that
                      // folder.
                      case "CSC":        
                        fileInfo.Target = Path.Combine(projName,@"Module\CleverScan", nodMedia.obsMM.OMM_FilePath, nodMedia.obsMM.OMM_FileName);
                        fileInfo.FilePath = Path.Combine(projectItem.Value.PROJ_Root, @"Module\CleverScan", nodMedia.obsMM.OMM_FilePath, nodMedia.obsMM.OMM_FileName);

                        if (!projectItem.Value.OtherFiles.ContainsKey(fileInfo.Target.ToUpperInvariant()))
                        {
                          projectItem.Value.OtherFiles.Add(fileInfo.Target.ToUpperInvariant(), fileInfo);
                        }

                        projectItem.Value.ObjectsMedia.AddFile(fileInfo);

                        break;
                    }
                  }
                }
                catch (Exception ex)
                {
                  WriteErrorText("Node media of project ["+projectItem.Value.PROJ_Name+"] could not be collected.", ex);
                }
                
                // Project pictures have no source path yet. The same item is placed in
                // PictureFiles, where GetPictureFiles fills in its path and size from
                // Picture\Project, and in OtherFiles, which is what distributes it.
                List<DOCU> pictures = userDatabase.DOCUS().Where(d => d.DOC_Type == "PRJ_PI").ToList();
                foreach(DOCU picture in pictures)
                {
                  MediaSet.FileItem fileInfo = new MediaSet.FileItem();
                  
                  fileInfo.ObjectPK = picture.DOC_PK;
                  fileInfo.ObjectType = "Project";
                  fileInfo.ObjectName = picture.DOC_Key;
                  fileInfo.Target = Path.Combine(projName, @"Picture\Project", picture.DOC_FileName);

                  if(!projectItem.Value.PictureFiles.ContainsKey(fileInfo.Target.ToUpperInvariant()))
                  {
                    projectItem.Value.PictureFiles.Add(fileInfo.Target.ToUpperInvariant(), fileInfo);
                    projectItem.Value.OtherFiles.Add(fileInfo.Target.ToUpperInvariant(), fileInfo);
                  }
                }
                
                ProgressMessage("Preparing Templates...", Color.Green, FontStyle.Regular); 
                // Templates: the project default, each job's section, lateral and node defaults,
                // and every inspection template are each added once to m_usedTemplates.
                var defaultTplId = userDatabase.Entity.PROJECT.Select(x => x.PRJ_DefTemplate_REF).FirstOrDefault();
                if (defaultTplId.HasValue){            
                    m_usedTemplates.Add(defaultTplId.Value);             
                }
                var jobsQuery = userDatabase.Entity.JOB;
                // Distinct removes jobs with identical defaults; each remaining value is still
                // checked against the list before it is added.
                foreach (var item in jobsQuery.Select(x => new { Sec = x.JOB_DefSectionTpl_REF, Lat = x.JOB_DefLateralTpl_REF, Nod = x.JOB_DefNodeTpl_REF }).Distinct())
                {
                   if (item.Sec.HasValue)
                   {
                     if(!m_usedTemplates.Contains(item.Sec.Value))
                     { 
                       m_usedTemplates.Add(item.Sec.Value);
                     }
                   }
                   if (item.Lat.HasValue)
                   {
                     if(!m_usedTemplates.Contains(item.Lat.Value))
                     { 
                       m_usedTemplates.Add(item.Lat.Value);
                     }
                   }
                   if (item.Nod.HasValue)
                   {
                     if(!m_usedTemplates.Contains(item.Nod.Value))
                     { 
                       m_usedTemplates.Add(item.Nod.Value);
                     }
                   }
                }
				    
                // Errors while reading inspection templates are ignored. The list keeps whatever
                // was added up to that point.
                try
                {
                  //SECINSPS and NODINSPS are used to select templates that are used by inspections
                  foreach (var item in userDatabase.SECINSPS().Select(r=>r.INS_Template_REF).Distinct())
                  {
                    if (item.HasValue && !m_usedTemplates.Contains(item.Value))
                      m_usedTemplates.Add(item.Value);                
                  }
                }
                catch
                {
                }

                try
                {
                  foreach (var item in userDatabase.NODINSPS().Select(r=>r.INS_Template_REF).Distinct())
                  {
                    if (item.HasValue && !m_usedTemplates.Contains(item.Value))
                      m_usedTemplates.Add(item.Value);                
                  }
                }
                catch
                {
                }

                ProgressMessage("Preparing Project Files...", Color.Green, FontStyle.Regular); 
                // The four scans run after the media maps are built, because the picture and video
                // scans match files against those maps and GetOtherFiles needs the scan links.
                GetProjectFiles(projectItem.Value, projectItem.Value.PROJ_Filtered);
                ProgressMessage("\n", Color.Black, FontStyle.Regular);

                ProgressMessage("Preparing Picture Files...", Color.Green, FontStyle.Regular); 
                GetPictureFiles(projectItem.Value, projectItem.Value.PROJ_Filtered);
                ProgressMessage("\n", Color.Black, FontStyle.Regular);
                
                ProgressMessage("Preparing Video Files...", Color.Green, FontStyle.Regular); 
                GetVideoFiles(projectItem.Value, projectItem.Value.PROJ_Filtered);
                ProgressMessage("\n", Color.Black, FontStyle.Regular);

                ProgressMessage("Preparing Other Files...", Color.Green, FontStyle.Regular); 
                GetOtherFiles(projectItem.Value);

                ProgressMessage("\n", Color.Black, FontStyle.Regular);

                // The CleverScan program files are added, once, only for light viewer sets whose
                // project has an export.x3d file.
                if (DistributeAsLightVersion && projectItem.Value.OtherFiles.Any(f => f.Key.ToUpper().Contains("EXPORT.X3D"))
                    && !this.MediaSet.SystemFiles.Any(f => f.Target.StartsWith(MEDIA_DIR_CLEVERSCAN)))
                {
                  GetSystemFilesOfCleverScan();
                }

              }
            }
            userConn.Close();
          }
          // tmpDbPath is set only when the database was copied from another drive.
          if (tmpDbPath != string.Empty)
          {
            if (projectItem.Value.PROJ_DbType == DatabaseType.SQLite)
            {
              // SQLite can keep file handles open until its objects are finalized, so this keeps
              // pumping events until the temporary folder can be deleted, for at most ten seconds;
              // then the folder is left, as for the other database types.
              GC.Collect();
              DateTime giveUp = DateTime.Now.AddSeconds(10);
              while (!CoreLib.DeleteDirectory(tmpDbPath) && DateTime.Now < giveUp)
              {
                Core.Core.DoEvents();
              }
            }
            else CoreLib.DeleteDirectory(tmpDbPath);
          }

        }

        ProgressMessage("\n", Color.Black, FontStyle.Regular);

        // Pass two starts only after every project is prepared. m_usedTemplates is therefore
        // complete before the first disk, and with it the first WCSYS.DB3 copy, is created.
        foreach (var projectItem in this.MediaSet.Projects.Where(r=>r.Value.PROJ_Disperse))
        {
          if (ExecuteRenaming)
          {
            // The pattern is looked up by RenamingPattern, and each project gets a fresh provider.
            _fileNameProvider = new MediaNameProvider(MediaRenamingSetup.RenamingConfig.GetRenamingPattern(RenamingPattern), null);
          }

          String projName = Path.GetFileName(projectItem.Value.PROJ_Root);

          ProgressMessage("Distributing Project ["+projectItem.Value.PROJ_Name+", "+projectItem.Value.PROJ_SizeMB.ToString()+" MB]...", Color.Yellow, FontStyle.Bold); 
          ProgressMessage("\n", Color.Black, FontStyle.Regular);

          m_distributeText = "Distributing Project Files...";
          ProgressMessage(m_distributeText, Color.Green, FontStyle.Regular);
          // Project files go first; with SeparateProjects a new disk is opened for them.
          // newProject set to true keeps a disk opened here from copying the project files a
          // second time.
          Distribute(projectItem.Value.ProjectFiles.Values.ToList(), projectItem.Value, "\\Projects", true, this.SeparateProjects);
          ProgressMessage("\n", Color.Black, FontStyle.Regular);
          
          string tmpDbFolder = null;
          // Once a disk exists, the database just copied to it is opened. It stays open in
          // m_userDatabase while this project's media are distributed, so target disks and new
          // names are written into that copy.
          if (!string.IsNullOrEmpty(m_dstDiskFolder))
          {
            tmpDbFolder = Path.Combine(m_dstDiskFolder, MEDIA_DIR_PROJECTS, projName, "DB");
            // The copy is opened by the original project name, and its key and media set name are
            // then set to match.
            this.m_userConn = new DataConnector(projectItem.Value.PROJ_DbType, tmpDbFolder, projectItem.Value.PROJ_OrigName);
            this.m_userDatabase = new UserDatabase(new DataConnector(this.m_userConn, "WCUSER", true));
            
            var project =this.m_userDatabase.CurrentProject();
            if (BaseObjects.IsValid(project))
            {
              project.Data.PRJ_Key = projectItem.Value.PROJ_OrigName;
              project.Data.PRJ_MediaSetName = this.MediaSet.Name;
              m_userDatabase.Update(project, 1);
              m_userDatabase.Commit(true, false);
            }          
          }
          
          // Objects are handled one at a time, each with its own progress line and disk check.
          foreach(KeyValuePair<Guid, Dictionary<String, MediaSet.FileItem>> objFiles in projectItem.Value.ObjectsMedia)
          {
            if (objFiles.Value.Count == 0)
              continue;
            
            // The first item stands for the whole object: its MainObjectId and name are used.
            MediaSet.FileItem fileInfo = objFiles.Value.First().Value;

            long objSize = 0;
            bool newDisk = false;
            // An object whose total media size exceeds the space left starts on a new disk, so its
            // files stay together when they fit on one disk. Example: 150 MB of media with 100 MB
            // left opens a new disk before the first file. Without a known size, only the check
            // per file applies.
            if (fileInfo.MainObjectId != Guid.Empty && projectItem.Value.ObjectsMedia.ObjectFilesSize.TryGetValue(fileInfo.MainObjectId, out objSize))
            {
              newDisk = (objSize > this.RemainingSize);
            }

            m_distributeText = "Distributing Media for "+fileInfo.ObjectName;
            this.ProgressMessage(m_distributeText, Color.Green, FontStyle.Regular); 
            
            Distribute(objFiles.Value.Values.ToList(), projectItem.Value, "\\Projects", false, newDisk);
            
            ProgressMessage("\n", Color.Black, FontStyle.Regular);
          }

          m_distributeText = "Distributing Other Files...";
          ProgressMessage(m_distributeText, Color.Green, FontStyle.Regular); 
          // Other files never force a new disk; they fill the current disk and move to the next
          // one file by file.
          Distribute(projectItem.Value.OtherFiles.Values.ToList(), projectItem.Value, "\\Projects", false, false);

          ProgressMessage("\n", Color.Black, FontStyle.Regular);
          
          // The light viewer steps run for each project, after its other files.
          if (DistributeAsLightVersion)
          {
            m_distributeText = "Calculating Light Viewer Files size...";
            ProgressMessage(m_distributeText, Color.Green, FontStyle.Regular);
          
            string errormsg;
            // GetLightViewerDataFiles runs while the destination database is still open. A false
            // result stops the whole run: it cleans up and returns true.
            if (!GetLightViewerDataFiles(m_userDatabase, projectItem, out errormsg))
            {
              if (errormsg == null) ReportAndCleanAfterUnsuccessfulDistribution(); else ReportAndCleanAfterUnsuccessfulDistribution(errormsg);
              
              return m_errorHappens;
            }
            ProgressMessage("\n", Color.Black, FontStyle.Regular);

          }   
          
          if (DistributeAsLightVersion)
          {
            m_distributeText = "Distributing Light Viewer Files...";
            ProgressMessage(m_distributeText, Color.Green, FontStyle.Regular);
            
            // Uses the space left after the other files. A false result, which happens only when
            // no disk exists, also ends the run.
            if (!DistributeLightViewerFiles(projectItem, projectItem.Value.LightViewerFiles.Values.ToList(), RemainingSize))
            {
              ReportAndCleanAfterUnsuccessfulDistribution();
              
              return m_errorHappens;
            }
            ProgressMessage("\n", Color.Black, FontStyle.Regular);
          }

          // The destination database is released before its folder is touched; the next project
          // opens its own.
          if (m_userDatabase != null)
            m_userDatabase.Dispose();
          m_userDatabase = null;
          
          if (m_userConn != null)
            m_userConn.Close();
          m_userConn = null;

          // Files in that database folder whose path contains '~' are then deleted.
          if (!string.IsNullOrEmpty(tmpDbFolder))
          {
            var tmpDbFiles = Directory.GetFiles(tmpDbFolder);
            foreach (var fileName in tmpDbFiles)
            {
              if (fileName.Contains('~'))
                CoreLib.DeleteFile(fileName);
            }
          }
          ProgressMessage("\n", Color.Black, FontStyle.Regular);

        }


        // Pass three: the first copy of each project database is written over every later copy, so
        // each disk carries the same database content as the first one.
        foreach (var projectItem in this.MediaSet.Projects.Where(r=>r.Value.PROJ_Disperse))
        {
          string firstDistributedPath = projectItem.Value.DisperseTo[0];
          for (int i = 1; i < projectItem.Value.DisperseTo.Count; i++)
          {
            var dstPrjFilePath = projectItem.Value.DisperseTo[i];
            CoreLib.CopyFileUI(firstDistributedPath, dstPrjFilePath, true);
          }
        }

        // Viewer settings are rewritten only for full sets. A non-zero count of failed project
        // copies is logged.
        if (!DistributeAsLightVersion && UpdateViewerProject(mediaSetName) > 0)
        {
          WriteProcessText("Errors occured during updating relative paths.", true);
        }

        // Writes the last disk's used bytes. The packing Distribute writes this line for a disk
        // only when it opens the next one.
        if (m_currentDiskNumber > 0)
        {
          m_mediaLogger.WriteText(m_currentDisk.Name+"="+m_dstDiskUsedSize.ToString());
          m_mediaLogger.WriteNewLine();
        }

        // The index is closed before the copies below, so each disk gets the finished file.
        m_mediaLogger.Close();
        
        m_mediaLogger = null;
        
        // Every disk receives the complete index.
        foreach(MediaSet.Disk disk in this.MediaSet.Disks)
        {
          CoreLib.CopyFile(indexFilename, Path.Combine(disk.Folder, Path.GetFileName(indexFilename)));
        }

        if (m_errorHappens)
          WriteProcessText("Database distributed with errors!", true);
        else
          WriteProcessText("Database successfully distributed!", true);
        
        WriteProcessText("", true);
        m_endTime = DateTime.Now;
        WriteProcessText("", true);
        WriteProcessLine("Process ends at "+m_endTime.ToString());
        WriteProcessLine("Duration "+(m_endTime-m_startTime).ToString());
        WriteProcessText("", true);
        
        this.CloseProcessLogger();
      }

      if (m_errorHappens)
        WriteErrorText("Database distributed with errors!");
      else
        WriteErrorText("Database successfully distributed!");

      WriteErrorText("");
      WriteErrorText("");
      WriteErrorLine("Process ends at "+m_endTime.ToString());
      WriteErrorLine("Duration "+(m_endTime-m_startTime).ToString());
      WriteErrorText("");
      
      this.CloseErrorLogger();
      
      ProgressMessage("MediaDistribution("+mediaSetName+"): End\n", Color.Green, FontStyle.Bold);

      return m_errorHappens;
    }


    /// <summary>
    /// Copies each file under srcPath, at any depth, to the same relative place under
    /// destinationPath. Files already present at the destination are left as they are.
    /// FastFileAction.Copy is tried first, and File.Copy is used when it returns false.
    /// </summary>
    private void GetAllDocuments(string srcPath, string destinationPath)
    {
      if (!Directory.Exists(srcPath))
        return;

      foreach (var srcFilePath in Directory.EnumerateFiles(srcPath, "*", SearchOption.AllDirectories))
      {
        // The relative part is whatever follows Misc\Docu in the source path. Example:
        // D:\Out\Alpha\Misc\Docu\a\b.pdf gives a\b.pdf.
        string substring = srcFilePath.Substring(srcFilePath.IndexOf(@"Misc\Docu", StringComparison.OrdinalIgnoreCase) + @"Misc\Docu".Length + 1);
        var destPath = Path.Combine(destinationPath, substring);
        if (!File.Exists(destPath))
        {
          string directoryForCopy = Path.GetDirectoryName(substring);
          if (!string.IsNullOrEmpty(directoryForCopy))
            Directory.CreateDirectory(string.Format("{0}{1}{2}", destinationPath, Path.DirectorySeparatorChar, directoryForCopy));
          if (!FastFileAction.Copy(srcFilePath, destPath, false))
            File.Copy(srcFilePath, destPath);
        }
      }
    }

    /// <summary>
    /// Stops a run: it reports errorMsg, closes both logs, the destination database and the index,
    /// and sets m_errorHappens, which the caller then returns.
    /// </summary>
    private void ReportAndCleanAfterUnsuccessfulDistribution(string errorMsg="Unknown error occurred. Quitting media distribution!")
    {
      ProgressMessage(errorMsg, Color.Red, FontStyle.Bold);
      WriteProcessText(errorMsg, true);
      this.CloseProcessLogger();
      
      WriteErrorText(errorMsg);
      this.CloseErrorLogger();

      m_userDatabase?.Dispose();
      m_userDatabase = null;
      m_userConn?.Close();
      m_userConn = null;

      if (m_mediaLogger != null)
      {
        m_mediaLogger.Close();
        m_mediaLogger = null;
      }
      
      m_errorHappens = true;
    }


    /// <summary>
    /// Copies the light viewer data files onto the current disk and next to earlier project copies.
    /// Returns false only when no disk has been opened. Files that already exist are logged and
    /// skipped.
    /// </summary>
    private bool DistributeLightViewerFiles(KeyValuePair<string, MediaSet.ProjectItem> projectItem, List<MediaSet.FileItem> filesList, long remainingSize)
    {
      if (m_dstDiskFolder == null)
        return false;
      

      foreach (MediaSet.FileItem file in filesList)
      {
        // A file goes onto the current disk only if it is not flagged too large and is smaller
        // than the space left, which shrinks with each copy. These files never open a new disk.
        if (!file.FileToLarge && file.FileSize < remainingSize)
        {
          ProgressNumber(".");
          FileInfo dstFile = new FileInfo(Path.Combine(m_dstDiskFolder, file.Target));
          if (!dstFile.Directory.Exists)
            dstFile.Directory.Create();

          if (File.Exists(dstFile.FullName))
          {
            WriteProcessText(String.Format("File already exists in destination path. Skipped copying of '{0}'", dstFile.FullName), true);
          }
          else
          {
            File.Copy(file.FilePath, dstFile.FullName);
            m_dstDiskUsedSize += file.FileSize;
            remainingSize -= file.FileSize;
          }

          ProgressSize(file.FileSize);
        }
        // Every DisperseTo entry except the last also gets a copy, in the folder four levels above
        // that project file, which UpdateViewerProject treats as a disk folder. These copies are
        // not counted in the used size.
        for (int i = 0; i < projectItem.Value.DisperseTo.Count - 1; i++)
        {
          FileInfo dstFile = new FileInfo(Path.Combine(CoreLib.GetDirectoryName(projectItem.Value.DisperseTo[i], 4), file.Target));
          if (!dstFile.Directory.Exists)
            dstFile.Directory.Create();
          if (File.Exists(dstFile.FullName))
          {
            WriteProcessText(String.Format("File already exists in destination path. Skipped copying of '{0}'", dstFile.FullName), true);
          }
          else
          {
            File.Copy(file.FilePath, dstFile.FullName);
          }
        }
      }
      
      return true;
    }


    /// <summary>
    /// Has OnDispatcher build the light viewer data, then adds every file under
    /// %TEMP%\TORLATIX\LightViewer to the project's LightViewerFiles, keyed by relative path.
    /// Returns true only when the dispatcher says to go on. Returns false with errorMsg null when
    /// light mode is off, no dispatcher is set or the dispatcher declines. Returns false with the
    /// exception text when anything throws, such as a missing temp folder or a duplicate key.
    /// </summary>
    private bool GetLightViewerDataFiles(UserDatabase userDb, KeyValuePair<string, MediaSet.ProjectItem> projectItem, out String errorMsg)
    {
      errorMsg = null;

      if (DistributeAsLightVersion && OnDispatcher != null)
      {
        ProgressMessage(m_distributeText = "Preparing Light Viewer Files...", Color.Green, FontStyle.Regular);

        try
        {
          // The dispatcher builds the light viewer data under %TEMP%\TORLATIX\LightViewer and
          // returns whether to go on. It can turn DistributeAsLightVersion off for the rest of the
          // run.
          this.DistributeAsLightVersion = (bool)(OnDispatcher(this, LIGHT_VIEWER_DISTRIBUTION_TYPE, 0, new object[] { userDb }));

          if (DistributeAsLightVersion)
          {
            string lightViewerTmpFilePathRoot = Path.Combine(Path.GetTempPath(), "TORLATIX", "LightViewer");

            foreach (var lightviewerFileItem in Directory.GetFiles(lightViewerTmpFilePathRoot, "*", SearchOption.AllDirectories))
            {
              FileInfo fInfo = new FileInfo(lightviewerFileItem);
              // The target is the path relative to the temp root. Example:
              // ...\LightViewer\data\file1 gives data\file1.
              var target = fInfo.FullName.Substring(lightViewerTmpFilePathRoot.Length + 1);

              MediaSet.FileItem lightViewerFileInfo = new MediaSet.FileItem();

              lightViewerFileInfo.FilePath = fInfo.FullName;
              lightViewerFileInfo.FileSize = fInfo.Length;
              lightViewerFileInfo.FileDate = fInfo.LastAccessTime;
              lightViewerFileInfo.FileToLarge = fInfo.Length >= this.MediaSize;
              lightViewerFileInfo.Target = target;
              
              projectItem.Value.LightViewerFiles.Add(lightViewerFileInfo.Target, lightViewerFileInfo);
            }
            
            return true;
          }
        }
        catch (Exception ex)
        {
          errorMsg = ex.ToString();
        }
      }

      return false;
    }

    /// <summary>
    /// Adds every file under LightViewerPath as a system file, with that root replaced by System in
    /// its path, so the whole tree lands under System on each disk.
    /// </summary>
    private void GetSystemFilesOfLightViewer()
    {
      foreach (var lightViewerFile in Directory.GetFiles(LightViewerPath, "*", SearchOption.AllDirectories))
      {
        FileInfo fInfo = new FileInfo(lightViewerFile);
        var target = fInfo.FullName.Replace(LightViewerPath, MEDIA_DIR_SYSTEM);
        ProgressNumber(".");

        MediaSet.FileItem fileInfo = new MediaSet.FileItem();

        fileInfo.FilePath = fInfo.FullName;
        fileInfo.FileSize = fInfo.Length;
        fileInfo.FileDate = fInfo.LastAccessTime;
        fileInfo.FileToLarge = fInfo.Length >= this.MediaSize;
        fileInfo.Target = target;
        this.MediaSet.SystemFiles.Add(fileInfo);
      }
    }

    /// <summary>
    /// Adds the CleverScan program tree as system files under System\CleverScan. If the folder is
    /// missing, it logs the fact, shows a message box and adds nothing; the run goes on without
    /// these files.
    /// </summary>
    private void GetSystemFilesOfCleverScan()
    {
      if (!Directory.Exists(CleverScanPath))
      {
        String msg = Core.Translation.Msg(CLASS_NAME, "Distribute_CleverScanPathNotExist",
                            "CleverScan path not found at '{0}'. Distributed project won't be able to open CleverScan projects.", CleverScanPath);

        WriteErrorText(String.Format("CleverScan path not found at '{0}'. Distributed project won't be able to open CleverScan projects.",CleverScanPath));
        
        MessageDialogs.VXMessageBox.Show(msg, TORLATIXCommon.Application.Title, MessageBoxButtons.OK);

        return;
      }
      
      
      foreach (var cleverScanFile in Directory.GetFiles(CleverScanPath, "*", SearchOption.AllDirectories))
      {
        FileInfo fInfo = new FileInfo(cleverScanFile);
        var target = fInfo.FullName.Replace(CleverScanPath, MEDIA_DIR_CLEVERSCAN);
        ProgressNumber(".");

        MediaSet.FileItem fileInfo = new MediaSet.FileItem();

        fileInfo.FilePath = fInfo.FullName;
        fileInfo.FileSize = fInfo.Length;
        fileInfo.FileDate = fInfo.LastAccessTime;
        fileInfo.FileToLarge = fInfo.Length >= this.MediaSize;
        fileInfo.Target = target;
        this.MediaSet.SystemFiles.Add(fileInfo);
      }
    }
    //******************************************************************************************
    // CleanSysDb()
    //******************************************************************************************
    private void CleanSysDb(String sysDbFile, List<Guid> usedTemplates)
    {
      // Trims a copied system database, and only when the file exists and at least one template
      // was recorded. Used templates missing from SYSTPL are logged and mark the run as failed.
      // Every template not in the list is deleted, then the list entries that no column uses as a
      // data source. Any exception ends the cleanup silently.
      if(File.Exists(sysDbFile) && usedTemplates.Count > 0)
      {
        try
        {
          String sqlString;
          
          ProgressMessage("Clear up Templates...", Color.Green, FontStyle.Regular);
          // sysDbFile is the destination path, so this opens the copy on the disk.
          using(var conn = new DataConnector(DatabaseType.SQLite, CoreLib.GetDirectoryName(sysDbFile), Path.GetFileName(sysDbFile)))
          {
            using(SystemDatabase sysDatabase = new SystemDatabase(new DataConnector(conn, "WCSYS", true), false))
            {
              var sysTpls = sysDatabase.SYSTPLS(null, null, -1, -1); 
              
              foreach(Guid tplPK in usedTemplates)
              {
                if (sysTpls.Find(sysTpl => sysTpl.TPL_PK == tplPK) == null)
                {
                  WriteErrorText("****** Missing template ["+tplPK.ToString()+"]\n");
                  WriteProcessText("****** Missing template ["+tplPK.ToString()+"]\n", true);
                  // A missing template is logged, and the set then counts as distributed with
                  // errors.
                  m_errorHappens = true;
                }
              }
              
              WriteErrorLine("****************************************************************\n");
              WriteProcessLine("****************************************************************\n");
              
              foreach(var sysTpl in sysTpls)
              {
                if (!usedTemplates.Contains(sysTpl.TPL_PK))
                {
                  // One DELETE per unused template. Command errors are stored in ex and are not
                  // checked.
                  sqlString = "DELETE FROM [SYSTPL] WHERE (TPL_PK = '"+sysTpl.TPL_PK.ToString()+"')";
                  
                  Exception ex = null;
                  conn.ExecuteCommand(sqlString, ref ex);
                }
              }

              // Removes SYSLIST rows whose name is not the data source of any SYSCOL column.
              sqlString = "DELETE FROM [SYSLIST] WHERE (LIST_Name Not In (SELECT COL_DataSource FROM [SYSCOL] WHERE (COL_DataSource Is Not Null)))";
              
              Exception exi = null;
              conn.ExecuteCommand(sqlString, ref exi);
            }
            conn.Close();
          }
          
          return;
        }
        catch
        {
          return;
        }
      }
    }

    /// <summary>
    /// Packs files onto disks in list order. It opens the next DISKn folder whenever a file would
    /// not fit, no disk is open yet, or newDisk is set. A new disk first receives all system files,
    /// the project files again unless newProject is set, and a marker file. projDir is \Projects
    /// for project content and empty for system files; it also decides whether database records and
    /// index lines are written.
    /// </summary>
    private void Distribute(List<MediaSet.FileItem> filesList, MediaSet.ProjectItem project, String projDir, Boolean newProject, Boolean newDisk)
    {
      if (filesList.Count == 0)
        return;

      foreach (MediaSet.FileItem file in filesList)
      {
        // Operator precedence makes this read: keep a file when it has a source path and stage
        // Default or LaserScan, or when its stage is Ordinary, even without a path. Every other
        // file is skipped.
        if (!(!String.IsNullOrEmpty(file.FilePath) && (file.FolderStage == FolderStageType.Default || file.FolderStage == FolderStageType.LaserScan) || file.FolderStage == FolderStageType.Ordinary))
          continue;

        // A database file of the other engine is skipped: .sdf is copied only for SQL Server
        // projects and .db3 only for SQLite projects.
        if (file.IsProjectFile || file.IsMetaDatabaseFile)
        {
          string fileExtension = Path.GetExtension(file.FilePath).ToLowerInvariant();
          if ((fileExtension == ".sdf" && project.PROJ_DbType != DatabaseType.SQLServer) ||
             (fileExtension == ".db3" && project.PROJ_DbType != DatabaseType.SQLite))
          {
            continue;
          }
        }
        // A file too large for any disk is logged, sets FileOverrun and is not copied.
        if (file.FileToLarge)
        {
          ProgressMessage("!", Color.Red, FontStyle.Bold);
          WriteProcessText(String.Format("File [{0}, {1}MB] is larger than the media (disk) size [{2} MB]!", file.FilePath, file.FileSizeMB, (long)Math.Ceiling(this.MediaSize/MediaSet.ConvertValue)), true);
          WriteProcessText("", true);
          FileOverrun = true;
        }
        else
        {
          Boolean ok;

          ProgressNumber(".");
          
          // Example: a 700 MB disk with 650 MB used and an 80 MB file gives 730 > 700, so a new
          // disk is opened before the copy.
          if (m_dstDiskUsedSize + file.FileSize > this.MediaSize || m_currentDiskNumber == 0 || newDisk)
          {
            // newDisk forces only one new disk, for the first file of the list.
            newDisk = false;

            // The disk being closed gets its final used bytes written to the index.
            if (m_currentDiskNumber > 0)
            {
              m_mediaLogger.WriteText(m_currentDisk.Name+"="+m_dstDiskUsedSize.ToString());
              m_mediaLogger.WriteNewLine();
            }
            m_currentDiskNumber++;
            
            MediaSet.Disk disk = new MediaSet.Disk();
            disk.Name = MEDIA_NAME+m_currentDiskNumber.ToString();
            this.MediaSet.Disks.Add(disk);
            
            m_currentDisk = disk;
            m_dstDiskUsedSize = 0;
            m_dstDiskFolder = Path.Combine(m_mediaFolder, disk.Name);
            disk.Folder = m_dstDiskFolder;
            try
            {
              // This sets up the project folder tree on the new disk. It takes the first segment
              // of file.Target, which is the project folder name. A target with no separator makes
              // Substring throw, and the empty catch then skips the tree setup.
              new V9FileStructure(Path.Combine(m_dstDiskFolder, projDir.Substring(1), file.Target.Substring(0, file.Target.IndexOf(Path.DirectorySeparatorChar)))).Create();
            }
            catch { }

            // The index records each disk's folder as DISKn=folder.
            m_mediaLogger.WriteText(disk.Name+"="+m_dstDiskFolder);
            m_mediaLogger.WriteNewLine();
            var prevDistributeText = m_distributeText;
            m_distributeText="Distributing System Files...";
            this.ProgressMessage(m_distributeText, Color.Green, FontStyle.Regular);
            // Recursive call with an empty projDir: system files go to the disk root, and no
            // records or index lines are written. Every disk gets its own copy of all system
            // files.
            Distribute(this.MediaSet.SystemFiles, project, "", true, false);
            m_distributeText = prevDistributeText;

            // A disk opened for media or other files also gets the project files, so each disk
            // holds a usable project. When the project files themselves caused the new disk, they
            // are not copied again.
            if (!newProject)
            {
              prevDistributeText = m_distributeText;
              this.ProgressMessage(m_distributeText="Distributing Project Files...", Color.Green, FontStyle.Regular); 
              Distribute(project.ProjectFiles.Values.ToList(), project, projDir, true, false);
              m_distributeText = prevDistributeText;
            }
            this.ProgressMessage(m_distributeText, Color.Green, FontStyle.Regular);

            try
            {
              // Marker file named after the disk and holding that name. Its size counts as used.
              using (TextWriter textWriter = File.CreateText(Path.Combine(disk.Folder, disk.Name)))
              {
                  textWriter.WriteLine(disk.Name);
                  textWriter.Close();
              }
              
              m_dstDiskUsedSize = m_dstDiskUsedSize + new FileInfo(Path.Combine(disk.Folder, disk.Name)).Length;
            }
            catch
            {
            }

            this.ProgressMessage(" ...", Color.White, FontStyle.Regular);
          }
          
          if (file.FolderStage == FolderStageType.Default || file.FolderStage == FolderStageType.LaserScan || file.FolderStage == FolderStageType.Ordinary)
          {
            String srcFilePath = file.FilePath;

            // projDir is appended as text, so \Projects gives <disk folder>\Projects and an empty
            // projDir gives the disk root.
            String dstFilePath = Path.Combine(m_dstDiskFolder + projDir, file.Target);

            String name     = Path.GetFileName(dstFilePath);
            String path     = CoreLib.GetDirectoryName(dstFilePath);
            Int64 fileSize = file.FileSize;
            // Scan export parts and scan headers do not advance the size progress.
            if (file.FolderStage != FolderStageType.ScanExp && !file.IsScanHeader)
              ProgressSize(fileSize);

            Core.Core.DoEvents();
            
            int subFiles = 0;
            bool isLaser = false;
            if (!String.IsNullOrEmpty(projDir))
            {
              // Database updates happen only for media items whose record has not been handled
              // yet. ObjectPK is cleared below, so a later copy of the same item skips this.
              if(this.m_userDatabase != null && file.ObjectPK != null)
              {
                switch(file.ObjectType)
                {
                  case "SEC":
                  case "LAT":
                  case "SUR":

                    // Records are found by OMM_PK in the destination copy. If none is found, all
                    // updates are skipped, but the file is still copied.
                    var secMedia = m_userDatabase.Entity.SECOBSMM.FirstOrDefault(m => m.OMM_PK == file.ObjectPK);
                    if (secMedia == null)
                      break;
                
                    // The target disk is the disk about to receive the file.
                    secMedia.OMM_TargetDisk = m_currentDisk.Name;
                    if (file.IsScanHeader)
                    {
                      m_userDatabase.Update(secMedia);
                      // continue ends the work on this file: a scan header only has its record
                      // updated and is not copied.
                      continue;
                    }
                    //OMM_Type = 'CLI'
                    if (secMedia.OMM_Type == "CLI")
                    {
                      // Videos can take up to two companion files with the same base name, .txt
                      // and .csv, which are copied after the video below.
                      subFiles = 2;
                      isLaser = file.IsLaserScan;
                    }
                    if (ExecuteRenaming)
                    {
                      // A missing inspection template gives Guid.Empty.
                      var tplId = secMedia.SECOBS.SECINSP.INS_Template_REF ?? Guid.Empty;
                      
                      _fileNameProvider.CustomPatternParentType = file.ObjectType;
                      MediaType mediaType=MediaRenamingSetup.RenamingDataCreator.MapToMediaType(secMedia.OMM_Type, file.ObjectType, true);
                      
                      var mediaData=new MediaRenamingSetup.RenamingDataCreator(
                          _fileNameProvider.GetPatternRequiredFieldsForType(mediaType),
                          tplId,
                          m_userDatabase.Entity,
                          m_userDatabase.MetaDatabase.Entity, _logger).Create(secMedia);
                      
                      mediaData.FilePath = file.FilePath;
                      // An empty name keeps the original file name.
                      var newName = _fileNameProvider.GetName(mediaType, mediaData);
                      
                      if (!String.IsNullOrEmpty(newName))
                      {
                        // The original extension is kept. Example: new name S12_001 with clip.mpg
                        // gives S12_001.mpg, which is written to the record and remembered in
                        // AfterNaming.
                        name = newName + Path.GetExtension(name);
                        dstFilePath = Path.Combine(path, name);
                        
                        secMedia.OMM_FileName = name;
                        file.AfterNaming = name;
                      }
                    }
                    m_userDatabase.Update(secMedia);
                    file.ObjectPK = null;
                    break;
                  
                  // NOD has no statements of its own and falls through to the node types below.
                  case "NOD":
                  
                  case "CON":
                  case "REG":
                  case "BLD":
                  case "LNO":
                    var nodMedia = m_userDatabase.Entity.NODOBSMM.FirstOrDefault(m => m.OMM_PK == file.ObjectPK);
                    if (nodMedia == null)
                      break;
                    
                    nodMedia.OMM_TargetDisk = m_currentDisk.Name;
                    if (file.IsScanHeader)
                    {
                      m_userDatabase.Update(nodMedia);
                      continue;
                    }
                    //OMM_Type = 'CLI'
                    if (nodMedia.OMM_Type == "CLI")
                    {
                      subFiles = 2;
                      isLaser = file.IsLaserScan;
                    }
                    if (ExecuteRenaming)
                    {
                      var tplId = nodMedia.NODOBS.NODINSP.INS_Template_REF ?? Guid.Empty;
                      
                      MediaType mediaType=MediaRenamingSetup.RenamingDataCreator.MapToMediaType(nodMedia.OMM_Type, file.ObjectType, false);
                      _fileNameProvider.CustomPatternParentType = file.ObjectType;
                      var mediaData=new MediaRenamingSetup.RenamingDataCreator(
                          _fileNameProvider.GetPatternRequiredFieldsForType(mediaType),
                          tplId,
                          m_userDatabase.Entity,
                          m_userDatabase.MetaDatabase.Entity, _logger).Create(nodMedia);
                      
                      mediaData.FilePath = file.FilePath;
                      var newName = _fileNameProvider.GetName(mediaType, mediaData);
                      
                      if (!String.IsNullOrEmpty(newName))
                      {
                        name = newName + Path.GetExtension(name);
                        dstFilePath = Path.Combine(path, name);
                        
                        nodMedia.OMM_FileName = name;
                        file.AfterNaming = name;
                      }
                    }
                    m_userDatabase.Update(nodMedia);

                    file.ObjectPK = null;
                    break;
                }
              }
              // An item handled before keeps the name it was given then, since its ObjectPK is
              // already cleared.
              if (!String.IsNullOrEmpty(file.AfterNaming))
              {
                name = file.AfterNaming;
                dstFilePath = Path.Combine(path, name);
              }
            }
            
            if (!String.IsNullOrEmpty(path))
            {
              // Folders are created only for sources that exist, and only once per run, through
              // the m_directrories cache.
              if (!m_directrories.Contains(path) && File.Exists(srcFilePath))
              {
                CoreLib.CreateDirectory(path);
                m_directrories.Add(path);
              }
            }
            
            bool aborted = false;
            // The loop copies the main file, then each companion that exists, and ends at the
            // first step with nothing left to copy.
            while(true)
            {
              if (!String.IsNullOrEmpty(dstFilePath))
              {
                // Targets longer than 255 characters are reported and skipped, together with their
                // companions and laser data.
                if (dstFilePath.Length > 255)
                {
                  string msg = Core.Translation.Msg(CLASS_NAME, "Distribute_TargetPathTooLong",
                    "Unable to distribute '{0}'. Path too long.", dstFilePath);

                  ProgressMessage(msg, Color.Red, FontStyle.Bold);
                  WriteErrorText(msg);
                  WriteErrorText("");
                  aborted = true;
                  break;
                }
              }


              if(!String.IsNullOrEmpty(srcFilePath) && !String.IsNullOrEmpty(dstFilePath))
              {
                // Index line, e.g. DISK2=Projects\Alpha\Video\Sec\clip.mpg,5242880, OBJ=..., with
                // the path relative to the disk folder.
                if (!String.IsNullOrEmpty(projDir))
                {
                  //--------------------------------------  
                  // Expand fileinformation to projects/ project_name/...
                  // This information will imported while distribution.
                  //--------------------------------------  
                  string tempPath = dstFilePath.Replace(m_dstDiskFolder + "\\", "").Replace(m_dstDiskFolder + Path.DirectorySeparatorChar, "");
                  tempPath = m_currentDisk.Name+"="+tempPath+","+fileSize.ToString()+
                    ", OBJ="+file.ObjectName+", JOB="+file.JobName+", INS="+file.InspectionName+", LOC="+file.Location1+", LOC="+file.Location2;
                
                  m_mediaLogger.WriteText(tempPath);
                  m_mediaLogger.WriteNewLine();
                  //--------------------------------------  
                }

                ProgressMessage(m_distributeText+" ["+name+", "+file.FileSizeMB.ToString()+"MB]", Color.Green, FontStyle.Regular);

                // CopyFileFast is called with overwrite set. Its result only decides whether the
                // size is counted.
                ok = CoreLib.CopyFileFast(srcFilePath, dstFilePath, true);

                // A copied system database is trimmed to the used templates right away, and its
                // smaller size replaces the listed one.
                if (dstFilePath.EndsWith("WCSYS.DB3", StringComparison.OrdinalIgnoreCase))
                {
                  CleanSysDb(dstFilePath, m_usedTemplates);
                  var fileLength = new FileInfo(dstFilePath).Length;
                  file.FileSize = fileLength;
                  fileSize = fileLength;
                }

                if (ok)
                  m_dstDiskUsedSize = m_dstDiskUsedSize + fileSize;
                
                // Every copy of the main project database is recorded. Pass three and
                // UpdateViewerProject work on these paths.
                if (file.IsProjectFile)
                {
                  project.DisperseTo.Add(dstFilePath);
                }

              }
              else
              {
                aborted = true;
                break;
              }

              bool nextSubFile = false;
              while(true)
              {
                // subFiles counts down: 2 tries <base>.txt, 1 tries <base>.csv, 0 stops. Example:
                // clip.mpg gives clip.txt and then clip.csv, each copied only if present and given
                // the renamed base name at the target.
                if (subFiles == 2)
                {
                  subFiles--;
                  
                  // The source path moves on even when the .txt file is missing. The .csv path is
                  // still right, because it is built from the base name.
                  srcFilePath = Path.Combine(CoreLib.GetDirectoryName(srcFilePath), Path.GetFileNameWithoutExtension(srcFilePath))+".txt";
                  if (File.Exists(srcFilePath))
                  {
                    dstFilePath = Path.Combine(CoreLib.GetDirectoryName(dstFilePath), Path.GetFileNameWithoutExtension(dstFilePath))+".txt";
                    name     = Path.GetFileName(dstFilePath);
                    path     = CoreLib.GetDirectoryName(dstFilePath);
                    fileSize = new FileInfo(srcFilePath).Length;
                    
                    nextSubFile = true;
                    break;
                  }
                }
                else if (subFiles == 1)
                {
                  subFiles--;

                  srcFilePath = Path.Combine(CoreLib.GetDirectoryName(srcFilePath), Path.GetFileNameWithoutExtension(srcFilePath))+".csv";
                  if (File.Exists(srcFilePath))
                  {
                    dstFilePath = Path.Combine(CoreLib.GetDirectoryName(dstFilePath), Path.GetFileNameWithoutExtension(dstFilePath))+".csv";
                    name     = Path.GetFileName(dstFilePath);
                    path     = CoreLib.GetDirectoryName(dstFilePath);
                    fileSize = new FileInfo(srcFilePath).Length;

                    nextSubFile = true;
                    break;
                  }
                }
                else
                  break;
              }
              if (nextSubFile)
                continue;

              break;
            }

            if (!aborted)
            {
              // The laser scan data sits in a folder with the video's base name. That whole folder
              // goes along with the video, and GetVideoFiles has already counted its size in
              // FileSize.
              if (isLaser)
              {
                // srcFilePath may now name a companion file, but the base name, and so the folder,
                // is the same.
                string laserSrcFolder = Path.Combine(CoreLib.GetDirectoryName(srcFilePath), Path.GetFileNameWithoutExtension(srcFilePath));
                if (Directory.Exists(laserSrcFolder))
                {
                  string laserDstFolder = Path.Combine(CoreLib.GetDirectoryName(dstFilePath), Path.GetFileNameWithoutExtension(dstFilePath));

                  CoreLib.CopyDirectory(laserSrcFolder, laserDstFolder, true);
                }
              }
              // For any copied export.x3d, the whole source folder follows.
              CopyCleverScanFiles(dstFilePath, srcFilePath);
            }
          }
        }
      }

      // Each call, recursive ones included, commits the open destination database.
      if (this.m_userDatabase != null)
      {
        this.m_userDatabase.Commit(true);
      }
    }

    /// <summary>
    /// When the copied file is export.x3d, copies its entire source folder into the destination
    /// folder; for any other file it returns at once.
    /// </summary>
    private void CopyCleverScanFiles(string dstFilePath, string srcFilePath)
    {
      //CleverScan project?
      if (!string.Equals(Path.GetFileName(dstFilePath), "export.x3d", StringComparison.OrdinalIgnoreCase))
      {
        return;
      }

      srcFilePath = CoreLib.GetDirectoryName(srcFilePath);
      if (!Directory.Exists(srcFilePath))
      {
        //Export.x3d is present, but raw models are not.
        return;
      }

      dstFilePath = CoreLib.GetDirectoryName(dstFilePath);
      CoreLib.CopyDirectory(srcFilePath, dstFilePath, true,false);
    }

    #region Instance Methods

    /// <summary>
    /// Scans srcPath recursively for autorun items. dataroot.vx goes to
    /// System\ProgramFiles\TORLATIX. A ValvaRiaVX.exe.config replaces the source, size and date of
    /// vxConfig, so the installed config's target receives this file. Any other file is kept only
    /// if its path contains MediaDistribution, and it is placed by the part of the path after that
    /// word.
    /// </summary>
    private void GetSystemFiles(String srcPath, String targetDir, List<MediaSet.FileItem> toFilesList, MediaSet.FileItem vxConfig)
    {
      FileInfo fInfo;
      
      int idx;
      String target;

      if(!Directory.Exists(srcPath))
        return;
      
      foreach (String file in Directory.GetFiles(srcPath, "*", SearchOption.AllDirectories))
      {
        fInfo = new FileInfo(file);
        
        if (fInfo.Name.Equals(DATAROOT_NAME, StringComparison.OrdinalIgnoreCase))
        {
          MediaSet.FileItem fileInfo = new MediaSet.FileItem();
          
          fileInfo.FilePath = fInfo.FullName;
          fileInfo.FileSize = fInfo.Length;
          fileInfo.FileDate = fInfo.LastAccessTime;
          fileInfo.FileToLarge = fInfo.Length >= this.MediaSize;
          fileInfo.Target = Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_PROGRAMS, DATAROOT_NAME);
          toFilesList.Add(fileInfo);
          continue;
        }
        else if (fInfo.Name.Equals(VX_CONFIG_NAME, StringComparison.OrdinalIgnoreCase) && vxConfig != null)
        {
          vxConfig.FilePath = fInfo.FullName;
          vxConfig.FileSize = fInfo.Length;
          vxConfig.FileDate = fInfo.LastAccessTime;
          vxConfig.FileToLarge = fInfo.Length >= this.MediaSize;
          continue;
        }

        idx = fInfo.FullName.IndexOf(MEDIADISTRIBUTION, StringComparison.Ordinal);
        
        if (idx >= 0)
        {
          ProgressNumber(".");
          // Example with an empty targetDir: C:\Setup\MediaDistribution\autorun.inf gives
          // MediaDistribution\autorun.inf, then \autorun.inf, then autorun.inf at the disk root.
          target = fInfo.FullName.Substring(idx).Replace(MEDIADISTRIBUTION, targetDir);
          if (target.StartsWith(Path.DirectorySeparatorChar.ToString()))
            target = target.Substring(1);
          
          MediaSet.FileItem fileInfo = new MediaSet.FileItem();
          
          fileInfo.FilePath = fInfo.FullName;
          fileInfo.FileSize = fInfo.Length;
          fileInfo.FileDate = fInfo.LastAccessTime;
          fileInfo.FileToLarge = fInfo.Length >= this.MediaSize;
          fileInfo.Target = target;

          toFilesList.Add(fileInfo);
        }
      }
    }
    

    /// <summary>
    /// Fixed pairs of source folder and target folder on the disk. Application folders go under
    /// System\ProgramFiles\TORLATIX and documents folders under System\ProgramData\TORLATIX, each
    /// keeping its subpath. The roots come from VXRootPathsProvider.
    /// </summary>
    public static List<KeyValuePair<String, String>> GetSystemFileList()
    {
      string applicationRoot = VXRootPathsProvider.ApplicationRootPath;
      string documentsRoot = VXRootPathsProvider.DocumentsRootPath;

      var result = new List<KeyValuePair<String, String>>();

      result.Add(new KeyValuePair<String, String>(Path.Combine(applicationRoot, "Assemblies"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_PROGRAMS, "Assemblies")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(applicationRoot, "ValvaRiaMapVX"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_PROGRAMS, "ValvaRiaMapVX")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(applicationRoot, "ValvaRiaVX"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_PROGRAMS, "ValvaRiaVX")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(applicationRoot, "ValvaRia3D"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_PROGRAMS, "ValvaRia3D")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(applicationRoot, "Assemblies", "ScanCamViewer"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_PROGRAMS, "Assemblies", "ScanCamViewer")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(applicationRoot, "MetaResources"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_PROGRAMS, "MetaResources")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(applicationRoot, "Modules"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_PROGRAMS, "Modules")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(applicationRoot, "Resources"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_PROGRAMS, "Resources")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(applicationRoot, "ScanExplorer"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_PROGRAMS, "ScanExplorer")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(applicationRoot, "PhotoAssistant"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_PROGRAMS, "PhotoAssistant")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(applicationRoot, "LaserScan"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_PROGRAMS, "LaserScan")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(applicationRoot, "CleverScan"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_PROGRAMS, "CleverScan")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(applicationRoot, "ViewerDll"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_PROGRAMS, "ViewerDll")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(documentsRoot, "ValvaRiaMapVX"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_DATA, "ValvaRiaMapVX")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(documentsRoot, "ValvaRiaVX"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_DATA, "ValvaRiaVX")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(documentsRoot, "Common", "Schemas"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_DATA, "Common", "Schemas")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(documentsRoot, "Common", "Reports"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_DATA, "Common", "Reports")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(documentsRoot, "Common", "Resources"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_DATA, "Common", "Resources")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(documentsRoot, "Common", "Master"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_DATA, "Common", "Master")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(documentsRoot, "Common", "Catalogs"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_DATA, "Common", "Catalogs")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(documentsRoot, "Common", "Templates"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_DATA, "Common", "Templates")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(documentsRoot, "Common", "Catalogs", "MethodCatalogs"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_DATA, "Common", "Catalogs", "MethodCatalogs")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(documentsRoot, "Common", "Metas"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_DATA, "Common", "Metas")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(documentsRoot, "Common", "Modules"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_DATA, "Common", "Modules")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(documentsRoot, "Common", "Config"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_DATA, "Common", "Config")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(documentsRoot, "Common", "Symbols"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_DATA, "Common", "Symbols")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(documentsRoot, "Common", "Logo"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_DATA, "Common", "Logo")));
      result.Add(new KeyValuePair<String, String>(Path.Combine(documentsRoot, "Common", "DataValidator"), Path.Combine(MEDIA_DIR_SYSTEM, MEDIA_DIR_DATA, "Common", "DataValidator")));

      return result;
    }

    /// <summary>
    /// Turns each listed folder that exists into system file items, recursively, mapping each file
    /// by replacing the source folder with the target folder. vxConfig returns the item for
    /// ValvaRiaVX.exe.config, the last one found, or null if there is none.
    /// </summary>
    private void GetSystemFilesFromList(String targetDir, List<MediaSet.FileItem> toFilesList, out MediaSet.FileItem vxConfig)
    {
      vxConfig = null;

      var filesList = GetSystemFileList();
      
      foreach (var srcDestDir in filesList)
      {
        var srcPath = srcDestDir.Key;
        var destPath = srcDestDir.Value;

        // A folder ending in TORLATIX\Common\Images is always left out.
        if(!Directory.Exists(srcPath) || srcPath.EndsWith(@"\TORLATIX\Common\Images".Replace('\\', Path.DirectorySeparatorChar)) )
          continue;
        bool isCommonReports = false;
        if (srcPath.EndsWith(Path.Combine("Common", "Reports")))
        {
          isCommonReports = true;
        }
        var files = Directory.GetFiles(srcPath, "*", SearchOption.AllDirectories);
        for (int i = 0; i < files.Length; i++)
        {
          string file = files[i];
          // In Common\Reports, a file is left out when the path part that CoreLib.PartOf returns
          // for index 8 consists of digits.
          var partOf = CoreLib.PartOf(8, file, Path.DirectorySeparatorChar.ToString(), false);
          if (isCommonReports && CoreLib.IsDigit(partOf))
            continue;
          if (FILES_TO_EXCLUDE.Any(x => file.EndsWith(x)))
            continue;
          var fInfo = new FileInfo(file);
          
          // Example: C:\App\Modules\x.dll with the pair C:\App\Modules to
          // System\ProgramFiles\TORLATIX\Modules becomes
          // System\ProgramFiles\TORLATIX\Modules\x.dll.
          var target = fInfo.FullName.Replace(srcPath, destPath);
          
          if (!String.IsNullOrEmpty(target))
          {
            ProgressNumber(".");
          
            MediaSet.FileItem fileInfo = new MediaSet.FileItem();
          
            fileInfo.FilePath = fInfo.FullName;
            fileInfo.FileSize = fInfo.Length;
            fileInfo.FileDate = fInfo.LastAccessTime;
            fileInfo.FileToLarge = fInfo.Length >= this.MediaSize;
            fileInfo.Target = target;
            if (fInfo.Name.Equals(VX_CONFIG_NAME, StringComparison.OrdinalIgnoreCase))
            {
              vxConfig = fileInfo;
            }
            toFilesList.Add(fileInfo);
          }
        }
      }
    }

    /// <summary>
    /// Adds the project files: from DB, only top-level files whose names start with the project
    /// name; from Misc\Report, everything. &lt;name&gt;.sdf or .db3 is marked as the project
    /// database and &lt;name&gt;_Meta.sdf or .db3 as the meta database. Items are keyed by target,
    /// and the catch ignores a duplicate key.
    /// </summary>
    private void GetProjectFiles(MediaSet.ProjectItem projFile, Boolean isFiltered)
    {
      FileInfo fileInfo;
      
      string target;
      
      string[] path = { Path.Combine(projFile.PROJ_Root, "DB"), Path.Combine(projFile.PROJ_Root, "Misc\\Report")};
      
      String pathProj = Path.GetFileName(projFile.PROJ_Root);
      String pathRoot = CoreLib.GetDirectoryName(projFile.PROJ_Root).TrimEnd('\\');

      int mode = 0;
      foreach(string p in path)
        if (Directory.Exists(p))
        {
          String[] files;

          if (mode == 0) // DB
            files = Directory.GetFiles(p, projFile.PROJ_Name+"*", SearchOption.TopDirectoryOnly);
          else // all others
            files = Directory.GetFiles(p, "*", SearchOption.AllDirectories);

          foreach(string file in files)
          {
            fileInfo = new FileInfo(file);
            
            ProgressNumber(".");
            
            // Target example: root D:\Data\Alpha and file D:\Data\Alpha\DB\Alpha.db3 give
            // Alpha\DB\Alpha.db3. The project folder name replaces whatever the first part of the
            // path was.
            target = fileInfo.FullName.Replace(pathRoot+Path.DirectorySeparatorChar, "");
            target = Path.Combine(pathProj, target.Substring(target.IndexOf(Path.DirectorySeparatorChar)+1));

            try
            {
              MediaSet.FileItem fileItem = new MediaSet.FileItem();
              
              fileItem.FilePath = fileInfo.FullName;
              fileItem.FileSize = fileInfo.Length;
              fileItem.FileDate = fileInfo.LastAccessTime;
              fileItem.FileToLarge = fileInfo.Length >= this.MediaSize;
              fileItem.Target = target;

              // The name checks ignore case.
              if((projFile.PROJ_Name+".sdf").ToUpper() == fileInfo.Name.ToUpper() || (projFile.PROJ_Name+".db3").ToUpper() == fileInfo.Name.ToUpper())
              {
                fileItem.IsProjectFile = true;
              }
              if((projFile.PROJ_Name+"_Meta.sdf").ToUpper() == fileInfo.Name.ToUpper() || (projFile.PROJ_Name+"_Meta.db3").ToUpper() == fileInfo.Name.ToUpper())
              {
                fileItem.IsMetaDatabaseFile = true;
              }

              projFile.ProjectFiles.Add(fileItem.Target, fileItem);
            }
            catch
            {
            }
          }
          mode++;
        }
    }
    
    /// <summary>
    /// Scans the source folders of known pictures plus the project's Picture\Sec, Picture\Nod and
    /// Picture\Project, top level only. A file that matches a collected picture by target or full
    /// path fills in that item's source, size and date, gets the target
    /// &lt;project&gt;\Picture\&lt;type&gt;\&lt;name&gt; (LAT goes under SEC) and updates its
    /// object's size total. Other files go to OtherFiles unless the project is filtered.
    /// </summary>
    private void GetPictureFiles(MediaSet.ProjectItem projFile, Boolean isFiltered)
    {
      FileInfo fileInfo;

      string target;

      string[] path = projFile.PictureFiles.Where(f=>f.Value.FilePath!=null).Select(f=>f.Value.FilePath).Distinct().Concat(new string[] { Path.Combine(projFile.PROJ_Root, "Picture\\Sec"), Path.Combine(projFile.PROJ_Root, "Picture\\Nod"), Path.Combine(projFile.PROJ_Root, @"Picture\Project")}).ToArray();
      
      String pathProj = Path.GetFileName(projFile.PROJ_Root);
      String pathRoot = CoreLib.GetDirectoryName(projFile.PROJ_Root).TrimEnd('\\');
 
      foreach(string p in path)
        if (!string.IsNullOrEmpty(p) && Directory.Exists(p))
        {
          String[] files;

          files = Directory.GetFiles(p, "*", SearchOption.TopDirectoryOnly);

          foreach(string file in files)
          {
            fileInfo = new FileInfo(file);
                        
            ProgressNumber(".");
            
            target = fileInfo.FullName.Replace(pathRoot+Path.DirectorySeparatorChar, "");
            target = Path.Combine(pathProj, target.Substring(target.IndexOf(Path.DirectorySeparatorChar)+1));

            MediaSet.FileItem fileFromList;
            if(projFile.PictureFiles.TryGetValue(target.ToUpperInvariant(), out fileFromList) || projFile.PictureFiles.TryGetValue(fileInfo.FullName.ToUpperInvariant(), out fileFromList))
            {
              fileFromList.FilePath = fileInfo.FullName;
              fileFromList.FileSize = fileInfo.Length;
              fileFromList.FileDate = fileInfo.LastAccessTime;
              fileFromList.FileToLarge = fileInfo.Length >= this.MediaSize;
              fileFromList.Target = Path.Combine(pathProj, "Picture", fileFromList.ObjectType == "LAT" ? "SEC" : fileFromList.ObjectType, fileInfo.Name);

              projFile.ObjectsMedia.UpdateObjectsFilesSize(fileFromList);

            }
            else if (!isFiltered)
            {
              if(!projFile.PictureFiles.ContainsKey(target.ToUpperInvariant()))
              {
                fileFromList = new MediaSet.FileItem();
                
                fileFromList.FilePath = fileInfo.FullName;
                fileFromList.FileSize = fileInfo.Length;
                fileFromList.FileDate = fileInfo.LastAccessTime;
                fileFromList.FileToLarge = fileInfo.Length >= this.MediaSize;
                // Unmatched files get the folder name as their type, e.g. Sec.
                fileFromList.ObjectType = System.IO.Path.GetFileNameWithoutExtension(p);
                fileFromList.Target = target;
                
                projFile.OtherFiles.Add(fileFromList.Target.ToUpperInvariant(), fileFromList);
              }
              else
              {
                WriteErrorText("Picture files already contain item: "+target.ToUpperInvariant());
              }
              
            }
          }
        }
    }

    /// <summary>
    /// Matches videos the same way as GetPictureFiles, in the known folders plus Video\Sec and
    /// Video\Nod, skipping the .txt and .csv companions. Each video's size includes the folder with
    /// the same base name, so a video with laser data is sized, checked against the disk size and
    /// packed as one unit.
    /// </summary>
    private void GetVideoFiles(MediaSet.ProjectItem projFile, Boolean isFiltered)
    {
      FileInfo fileInfo;

      string target;

      string[] path = projFile.VideoFiles.Where(f => f.Value.FilePath != null).Select(f => f.Value.FilePath).Distinct().Concat(new string[] { Path.Combine(projFile.PROJ_Root, @"Video\Sec"), Path.Combine(projFile.PROJ_Root, "Video\\Nod") }).ToArray();
      
      String pathProj = Path.GetFileName(projFile.PROJ_Root);
      String pathRoot = CoreLib.GetDirectoryName(projFile.PROJ_Root).TrimEnd('\\');

      foreach(string p in path)
        if (!string.IsNullOrEmpty(p) && Directory.Exists(p))
        {
          String[] files;

          files = Directory.GetFiles(p, "*", SearchOption.TopDirectoryOnly);

          foreach(string file in files)
          {
            if (file.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
              continue;

            fileInfo = new FileInfo(file);
            // Example: a 300 MB clip.mpg with a 200 MB clip folder counts as 500 MB, and on a 400
            // MB disk it is flagged too large.
            Int64 laserFolderSize = CoreLib.DirectorySize(Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file)), "*", true);

            ProgressNumber(".");
            
            target = fileInfo.FullName.Replace(pathRoot+Path.DirectorySeparatorChar, "");
            target = Path.Combine(pathProj, target.Substring(target.IndexOf(Path.DirectorySeparatorChar)+1));

            MediaSet.FileItem fileFromList;
            if(projFile.VideoFiles.TryGetValue(target.ToUpperInvariant(), out fileFromList) || projFile.VideoFiles.TryGetValue(fileInfo.FullName.ToUpperInvariant(), out fileFromList))
            {
              
              fileFromList.FilePath = fileInfo.FullName;
              fileFromList.FileSize = fileInfo.Length + laserFolderSize;
              fileFromList.FileDate = fileInfo.LastAccessTime;
              fileFromList.FileToLarge = fileInfo.Length + laserFolderSize >= this.MediaSize;
              fileFromList.Target = Path.Combine(pathProj, "Video", fileFromList.ObjectType == "LAT" ? "SEC" : fileFromList.ObjectType, fileInfo.Name);

              projFile.ObjectsMedia.UpdateObjectsFilesSize(fileFromList);

            }
            else if (!isFiltered)
            {
              if(!projFile.VideoFiles.ContainsKey(target.ToUpperInvariant()))
              {
                fileFromList = new MediaSet.FileItem();
                
                fileFromList.FilePath = fileInfo.FullName;
                fileFromList.FileSize = fileInfo.Length + laserFolderSize;
                fileFromList.FileDate = fileInfo.LastAccessTime;
                fileFromList.FileToLarge = fileInfo.Length + laserFolderSize >= this.MediaSize;
                fileFromList.ObjectType = System.IO.Path.GetFileNameWithoutExtension(p);
                fileFromList.Target = target;
                
                projFile.OtherFiles.Add(fileFromList.Target.ToUpperInvariant(), fileFromList);
              }
              else
              {
                WriteErrorText("Video files already contain item: "+target.ToUpperInvariant());
              }
            }
          }
        }
    }

    /// <summary>
    /// Scans Misc, Module and ValvaRia3D recursively. Files in a Module\ScanEx or Module\Laser scan
    /// folder that is linked to an object join that object's media and size; scan files with no
    /// link are dropped. All other files, except Misc\Report (taken by GetProjectFiles) and
    /// Module\CleverScan (taken from CSC records), go to OtherFiles, and an existing item with the
    /// same target is updated.
    /// </summary>
    private void GetOtherFiles(MediaSet.ProjectItem projFile)
    {
      FileInfo fileInfo;
      
      string target;
      string[] path = { Path.Combine(projFile.PROJ_Root, "Misc"), Path.Combine(projFile.PROJ_Root, "Module"), Path.Combine(projFile.PROJ_Root, "ValvaRia3D") };
      string pathProj = Path.GetFileName(projFile.PROJ_Root);
      string pathRoot = CoreLib.GetDirectoryName(projFile.PROJ_Root).TrimEnd('\\');
      string projName = pathProj;
      foreach (string path1 in path)
      {
        if (Directory.Exists(path1))
        {
          foreach (string file in Directory.GetFiles(path1, "*", SearchOption.AllDirectories))
          {
            if (file.IndexOf("\\Module\\ScanEx\\".Replace('\\', Path.DirectorySeparatorChar), 0, StringComparison.OrdinalIgnoreCase) >= 0 || file.IndexOf("\\Module\\Laser\\".Replace('\\', Path.DirectorySeparatorChar), 0, StringComparison.OrdinalIgnoreCase) >= 0)
            {
              bool isLaser = file.IndexOf("\\Module\\Laser\\".Replace('\\', Path.DirectorySeparatorChar), 0, StringComparison.OrdinalIgnoreCase) >= 0;
              // Scan key: the project name plus Module\ScanEx\<folder> or Module\Laser\<folder>,
              // in upper case.
              var laserScanDirOfObs = this.ScanKey(projName, file, isLaser ? Path.Combine("Module", "Laser") : Path.Combine("Module", "ScanEx"));

              Guid mainObjectId;
              if (!string.IsNullOrEmpty(laserScanDirOfObs) && projFile.ObjectsMedia.ScanObjectLinks.TryGetValue(laserScanDirOfObs, out mainObjectId))
              {
                fileInfo = new FileInfo(file);
                ProgressNumber(".");
                target = fileInfo.FullName.Replace(pathRoot+Path.DirectorySeparatorChar, "");
                target = Path.Combine(pathProj, target.Substring(target.IndexOf(Path.DirectorySeparatorChar)+1));
                MediaSet.FileItem fileItem;
                // A file already in the object's media is refreshed; otherwise it is added with
                // the object's id.
                if (projFile.ObjectsMedia[mainObjectId].ContainsKey(target.ToUpperInvariant()))
                {
                  fileItem = projFile.ObjectsMedia[mainObjectId][target.ToUpperInvariant()];
                  fileItem.FilePath = fileInfo.FullName;
                  fileItem.FileSize = fileInfo.Length;
                  fileItem.FileDate = fileInfo.LastAccessTime;
                  fileItem.FileToLarge = fileInfo.Length >= this.MediaSize;
                  projFile.ObjectsMedia.UpdateObjectsFilesSize(fileItem);
                }
                else
                {
                  try
                  {
                    fileItem = new MediaSet.FileItem();
                    fileItem.FilePath = fileInfo.FullName;
                    fileItem.FileSize = fileInfo.Length;
                    fileItem.FileDate = fileInfo.LastAccessTime;
                    fileItem.FileToLarge = fileInfo.Length >= this.MediaSize;
                    fileItem.Target = target;
                    fileItem.MainObjectId = mainObjectId;
                    projFile.ObjectsMedia.AddFile(fileItem);
                    projFile.ObjectsMedia.UpdateObjectsFilesSize(fileItem);
                  }
                  catch (Exception)
                  {
                  }
                }
              }
            }
            else if (file.IndexOf("\\Misc\\Report\\".Replace('\\', Path.DirectorySeparatorChar), 0, StringComparison.OrdinalIgnoreCase) < 0 && file.IndexOf("\\Module\\CleverScan\\".Replace('\\', Path.DirectorySeparatorChar), 0, StringComparison.OrdinalIgnoreCase) < 0)
            {
              fileInfo = new FileInfo(file);
              ProgressNumber(".");
              target = fileInfo.FullName.Replace(pathRoot+Path.DirectorySeparatorChar, "");
              target = Path.Combine(pathProj, target.Substring(target.IndexOf(Path.DirectorySeparatorChar)+1));

              MediaSet.FileItem fileItem;
              if (projFile.OtherFiles.ContainsKey(target.ToUpperInvariant()))
              {
                fileItem = projFile.OtherFiles[target.ToUpperInvariant()];

                fileItem.FilePath = fileInfo.FullName;
                fileItem.FileSize = fileInfo.Length;
                fileItem.FileDate = fileInfo.LastAccessTime;
                fileItem.FileToLarge = fileInfo.Length >= this.MediaSize;
              }
              else
              {
                try
                {
                  fileItem = new MediaSet.FileItem();
                  
                  fileItem.FilePath = fileInfo.FullName;
                  fileItem.FileSize = fileInfo.Length;
                  fileItem.FileDate = fileInfo.LastAccessTime;
                  fileItem.FileToLarge = fileInfo.Length >= this.MediaSize;
                  fileItem.Target = target;
                  
                  projFile.OtherFiles.Add(fileItem.Target, fileItem);
                }
                catch(Exception)
                {
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Returns origName joined to the mask and the next folder below it, in upper case, or null
    /// when the mask is absent or no folder follows it. Example: Alpha,
    /// D:\Data\Alpha\Module\ScanEx\S01\a.dat and Module\ScanEx give ALPHA\MODULE\SCANEX\S01. A file
    /// directly in ScanEx gives null.
    /// </summary>
    private String ScanKey(String origName, String path, String mask)
    {
      if (!string.IsNullOrEmpty(path))
      {
        int filterStart = path.IndexOf(Path.DirectorySeparatorChar+mask, 0, StringComparison.OrdinalIgnoreCase);
        if (filterStart >= 0)
        {
          filterStart++;
          int filterEnd = path.IndexOf(Path.DirectorySeparatorChar, filterStart + mask.Length + 1);
          if (filterEnd > 0)
          {
            var result = Path.Combine(origName, path.Substring(filterStart, filterEnd - filterStart));
            return result.ToUpperInvariant();
          }
        }
      }

      return null;
    }
    
    #endregion

    /// <summary>
    /// Prepares each distributed copy of each project to open in the viewer. On that copy's disk it
    /// empties PROJDIR and METADIR in the system database, points the project record to relative
    /// paths, adds one PROJDIR entry and resets Program.config. Read-only flags are cleared while
    /// writing and restored afterwards. Returns how many copies failed; a failure skips the
    /// remaining steps for that copy, including restoring the attributes.
    /// </summary>
    public int UpdateViewerProject(String mediaSetName)
    {
      int errorsOccured = 0;
      foreach (var projectItem in this.MediaSet.Projects.Where(r => r.Value.PROJ_Disperse))
      {
        DatabaseType dbType = projectItem.Value.PROJ_DbType;
        const string SQLITE_EXTENSION = ".db3";
        const string SQL_EXTENSION = ".sdf";

        string extension = dbType == DatabaseType.SQLite ? SQLITE_EXTENSION : SQL_EXTENSION;
        foreach (var departPrjFilePath in projectItem.Value.DisperseTo)
        {
          string projName = Path.GetFileNameWithoutExtension(departPrjFilePath);
          // Folder name two levels above the project file, as CoreLib.GetDirectoryName counts
          // levels, used in the relative paths below.
          string mediaSetNameFromCurPath = Path.GetFileName(CoreLib.GetDirectoryName(departPrjFilePath, 2));

          // Disk folder four levels above the project file; the system database and the config are
          // found under it.
          string mediaDir = CoreLib.GetDirectoryName(departPrjFilePath, 4);
          string sysdbFilePath = Path.Combine(mediaDir,@"System\ProgramData\TORLATIX\Common\Resources\sqlCE", "WCSYS.DB3");
          string programConfigFilePath = Path.Combine(mediaDir,@"System\ProgramData\TORLATIX\ValvaRiaVX\Config", "Program.config");
          bool isRehabProject = false;
          try
          {
            //make all file names writable
            var cfgFileAttributes = File.GetAttributes(programConfigFilePath);
            File.SetAttributes(programConfigFilePath, cfgFileAttributes & ~FileAttributes.ReadOnly);
            var dbFileAttributes = File.GetAttributes(sysdbFilePath);
            File.SetAttributes(sysdbFilePath, dbFileAttributes & ~FileAttributes.ReadOnly);

            //clear out projdir and metadir records
            using (var conn = new DataConnector(DatabaseType.SQLite, CoreLib.GetDirectoryName(sysdbFilePath), Path.GetFileName(sysdbFilePath)))
            using (var sysDatabase = new SystemDatabase(new DataConnector(conn, "WCSYS", true)))
            {
              Exception exi = null;
              // Both tables are emptied before the entry for this project is added.
              conn.ExecuteCommand("DELETE FROM PROJDIR", ref exi);
              conn.ExecuteCommand("DELETE FROM METADIR", ref exi);

              //update project database so users can open Viewer version
              FileAttributes prjFileAttributes = File.GetAttributes(departPrjFilePath);
              File.SetAttributes(departPrjFilePath, prjFileAttributes & ~FileAttributes.ReadOnly);
              
              Business.Project dstProj = null;
              using (var srcUserconn = new DataConnector(dbType, CoreLib.GetDirectoryName(departPrjFilePath), Path.GetFileName(departPrjFilePath)))
              using (var userDatabase = new UserDatabase(new DataConnector(srcUserconn, "WCUSER", true)))
              {
                dstProj = userDatabase.CurrentProject();
                // A copy without a valid project record counts as an error.
                if (!BaseObjects.IsValid(dstProj))
                  throw new Exception("Cannot distribute this project!");
                //select only rehab projects (all projects that have rehabilitations)
                isRehabProject = userDatabase.Entity.JOBPOS.Any(t => t.POS_Deleted == null);
                //just property changes according to type of db used
                dstProj.Data.PRJ_Path = Path.Combine("..\\..\\..\\..\\Projects\\", mediaSetNameFromCurPath);
                dstProj.Data.PRJ_MetaServerOrPath = Path.Combine("..\\..\\..\\..\\Projects\\", mediaSetNameFromCurPath, "DB");
                // Filtered or SQLite projects get a meta database next to the project file, named
                // <project>_Meta with the same extension and using Windows authentication.
                if (projectItem.Value.PROJ_Filtered || dbType == DatabaseType.SQLite)
                {
                  dstProj.Data.PRJ_MetaAuthentication = (int)Authentication.Windows;
                  dstProj.Data.PRJ_MetaDatabaseType = dbType.ToString();
                  dstProj.Data.PRJ_MetaService = null;
                  dstProj.Data.PRJ_MetaDatabase = projName + "_Meta"+extension;
                }
              
                userDatabase.MetaAllowed = false;
                userDatabase.Update(dstProj, 1);
                userDatabase.Commit();
              }
              File.SetAttributes(departPrjFilePath, prjFileAttributes);
              
              // The directory entry takes the project's key, id, type, status and usage, and
              // points to the relative DB folder and the file name.
              ProjectDir dirRecord = sysDatabase.NewProjectDir("New Project Entry", "UKN", false);

              dirRecord.Data.PDIR_PK = dstProj.Data.PRJ_PK;
              dirRecord.Data.PDIR_Key = dstProj.Data.PRJ_Key;
              dirRecord.Data.PDIR_Type = dstProj.Data.PRJ_Type;
              dirRecord.Data.PDIR_Status = dstProj.Data.PRJ_Status;
              dirRecord.Data.PDIR_Usage = dstProj.Data.PRJ_Usage;
              dirRecord.Data.PDIR_GlobalVisible = true;
              dirRecord.Data.PDIR_WebVisible = true;
              dirRecord.Data.PDIR_ServerOrPath = Path.Combine("..\\..\\..\\..\\Projects\\", mediaSetNameFromCurPath, "DB");
              dirRecord.Data.PDIR_Database = projName + extension;
              dirRecord.Data.PDIR_Workstation_ID = WorkstationID;
              dirRecord.Data.PDIR_DatabaseType = dbType.ToString();
              dirRecord.Data.PDIR_Authentication = (int)Authentication.Windows;
              dirRecord.Data.PDIR_GUID_REF = dstProj.Data.PRJ_PK;
              dirRecord.Data.PDIR_Owner = "Admin";
              dirRecord.Data.PDIR_LastUsedBy = "Admin";
              sysDatabase.Insert(dirRecord, 1);
              sysDatabase.Commit();
            }

            File.SetAttributes(sysdbFilePath, dbFileAttributes);

            // Runs after the system database is closed; isRehabProject selects the viewer profile.
            RemoveConfidentialSettings(programConfigFilePath, isRehabProject);
            
            File.SetAttributes(programConfigFilePath, cfgFileAttributes);
          }
          catch (System.Exception)
          {
            errorsOccured++;
          }
        }
      }
      return errorsOccured;
    }

    /// <summary>
    /// Resets the copied Program.config: points the ValvaRiaViewer connection at the disk's SQLite
    /// system database by a relative path, turns on auto login and password saving, and selects the
    /// viewer or rehabilitation viewer profile. It then blanks the web user, web password and
    /// license server entries and saves the file.
    /// </summary>
    private static void RemoveConfidentialSettings(string cfgFile, bool isRehabProject)
    {
      var cfg = new BaseConfig(null, Path.GetFileName(cfgFile), CoreLib.GetDirectoryName(cfgFile));

      cfg.SetConnection("ValvaRiaViewer", ConfigControl.FactoryReset,
        new object[]{ DatabaseType.SQLite.ToString(), @"..\..\..\ProgramData\TORLATIX\Common\Resources\sqlCE", "WCSYS.DB3", "", "", false,false, "",
        });
      cfg.SetLogin("AutoLogin", ConfigControl.FactoryReset, new object[] { true });
      cfg.SetLogin("SavePassword", ConfigControl.FactoryReset, new object[] { true });
      cfg.SetLogin("LastDirectory", ConfigControl.FactoryReset,new object[] { "ValvaRiaViewer" });
      cfg.Set("Profiles", "LastUsed", ConfigControl.FactoryReset, (isRehabProject ? "Default_Viewer_Rehab" : "Default_Viewer"));
      cfg.SetSetting("ValvaRiaWebPassword", ConfigControl.FactoryReset, new object[] { "" });
      cfg.SetSetting("ValvaRiaWebUser", ConfigControl.FactoryReset, new object[] { "" });
      cfg.SetSetting("ValvaRiaWebUsers", ConfigControl.FactoryReset, new object[] { "" });
      

      cfg.Set("AddDistributedLicenseServerDialog", "ServerAddress", ConfigControl.FactoryReset, new object[] { "" });
      cfg.Set("AddDistributedLicenseServerDialog", "LicenseId", ConfigControl.FactoryReset, new object[] { "" });

      cfg.Save();
    }
  }
}
