/*
 * Builds the installed program, the system database, the config, the autorun files and the
 * projects that a distribution reads, all under one new temp root. The constructor points the
 * static VXRootPathsProvider paths at that root, so each new SampleSet replaces the paths of the
 * one before it. Test parallelization is turned off for the whole assembly. AddProject and
 * AddMedia fill the SQLite databases and write zero-filled files where the distribution looks for
 * them. NewDistribution and Distribute then run the set named "Set" onto disks under the root's
 * "media" folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using TORLATIX.Core;
using TORLATIX.Data;
using TORLATIX.ValvaRia.CommonBase;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TORLATIX.ValvaRia.MediaDistribution.Tests
{
    /// <summary>
    /// An installed program with its data and autorun folder, projects made from the shipped
    /// schema, and a distribution of them set up as the calling program does it.
    /// </summary>
    internal class SampleSet
    {
        /// <summary>
        /// Each project's default template, and one of two SYSTPL rows; the other row uses a random
        /// GUID that no project refers to.
        /// </summary>
        public static readonly Guid UsedTemplate = Guid.NewGuid();
        /// <summary>
        /// Maps the project name joined with the object key to its observation, so repeated
        /// AddMedia calls for one object reuse its object, inspection and observation rows.
        /// </summary>
        private readonly Dictionary<string, Guid> m_keys = new Dictionary<string, Guid>();

        public SampleSet()
        {
            Root = TestData.NewFolder();
            // These are static, so they point at whichever SampleSet was made last.
            VXRootPathsProvider.ApplicationRootPath = Path.Combine(Root, "program");
            VXRootPathsProvider.DocumentsRootPath = Path.Combine(Root, "data");
            WriteFile(Path.Combine(Root, "program", "ValvaRiaVX", "ValvaRiaVX.exe"), 1000);
            WriteFile(Path.Combine(Root, "program", "ValvaRiaVX", "ValvaRiaVX.exe.config"), 50);
            TestData.CreateDatabase(SystemDatabase, "SystemDatabase.sql");
            TestData.Execute(SystemDatabase, "INSERT INTO SYSTPL VALUES (@p0), (@p1)", UsedTemplate, Guid.NewGuid());
            var config = new BaseConfig(null, "Program.config", ConfigFolder);
            // A non-empty web user, which ViewerTests expects to be cleared in the config copied
            // to each disk.
            config.SetSetting("ValvaRiaWebUser", ConfigControl.FactoryReset, new object[] { "inspector" });
            config.Save();
            // The autorun files that the distribution takes from AutorunFolder.
            WriteFile(Path.Combine(Root, "autorun", "ValvaRiaVX.exe.config"), 100);
            WriteFile(Path.Combine(Root, "autorun", "dataroot.vx"), 10);
            WriteFile(Path.Combine(Root, "autorun", "MediaDistribution", "autorun.inf"), 10);
        }

        public string Root { get; }

        public string SystemDatabase => Path.Combine(Root, "data", "Common", "Resources", "sqlCE", "WCSYS.DB3");

        public string ConfigFolder => Path.Combine(Root, "data", "ValvaRiaVX", "Config");

        public MediaSet MediaSet { get; } = new MediaSet { Name = "Set" };

        /// <summary>
        /// The folder of disk number "number" of the set named "Set"; numbers start at 1.
        /// </summary>
        public string Disk(int number) => Path.Combine(Root, "media", "Set", "DISK" + number);

        /// <summary>
        /// Paths are written with backslashes in the tests and turned into the platform's separator
        /// here.
        /// </summary>
        public string OnDisk(int number, string path) => Path.Combine(Disk(number), path.Replace('\\', Path.DirectorySeparatorChar));

        /// <summary>
        /// Writes "size" zero bytes, creating the folders first.
        /// </summary>
        public static void WriteFile(string file, int size)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, new byte[size]);
        }

        /// <summary>
        /// A project "name" with its database, whose default template is the used one.
        /// </summary>
        public string AddProject(string name)
        {
            string root = Path.Combine(Root, "Projects", name);
            TestData.CreateDatabase(Database(name), "ProjectDatabase.sql");
            // An empty meta database file next to the project database.
            File.WriteAllBytes(Path.Combine(root, "DB", name + "_Meta.db3"), new byte[0]);
            TestData.Execute(Database(name), "INSERT INTO PROJECT (PRJ_PK, PRJ_Key, PRJ_DefTemplate_REF) VALUES (@p0, @p1, @p2)", Guid.NewGuid(), name, UsedTemplate);
            MediaSet.Projects[name] = new MediaSet.ProjectItem
            {
                PROJ_Name = name, PROJ_OrigName = name, PROJ_Root = root, PROJ_Disperse = true, PROJ_DbType = DatabaseType.SQLite,
            };
            return root;
        }

        public string Database(string project) => Path.Combine(Root, "Projects", project, "DB", project + ".db3");

        /// <summary>
        /// A media row of a section (or node) with an inspection and an observation, and its file
        /// of the size in the project's folder for that media type (none when the size is below 0).
        /// </summary>
        public Guid AddMedia(string project, string objectKey, string type, string fileName, int size, bool section = true, Guid? template = null)
        {
            // Sections and nodes use the same columns in tables whose names start with "SEC" or
            // "NOD".
            string prefix = section ? "SEC" : "NOD";
            if (!m_keys.TryGetValue(project + objectKey, out Guid observation))
            {
                Guid obj = Guid.NewGuid(), inspection = Guid.NewGuid();
                m_keys[project + objectKey] = observation = Guid.NewGuid();
                TestData.Execute(Database(project), "INSERT INTO " + (section ? "SECTION" : "NODE") + " (OBJ_PK, OBJ_Key, OBJ_Type) VALUES (@p0, @p1, @p2)", obj, objectKey, section ? "SEC" : "NOD");
                // The template is left null unless one is given, and TestData stores null as
                // DBNull.
                TestData.Execute(Database(project), "INSERT INTO " + prefix + "INSP (INS_PK, INS_" + (section ? "Section" : "Node") + "_FK, INS_Key, INS_Template_REF) VALUES (@p0, @p1, @p2, @p3)", inspection, obj, "I-" + objectKey, template);
                TestData.Execute(Database(project), "INSERT INTO " + prefix + "OBS (OBS_PK, OBS_Inspection_FK) VALUES (@p0, @p1)", observation, inspection);
            }
            Guid media = Guid.NewGuid();
            bool scan = type == "SCA";
            // A scan keeps its name in OMM_FilePath, and any other media type keeps it in
            // OMM_FileName.
            TestData.Execute(Database(project), "INSERT INTO " + prefix + "OBSMM (OMM_PK, OMM_Observation_FK, OMM_Type, OMM_FilePath, OMM_FileName) VALUES (@p0, @p1, @p2, @p3, @p4)",
                media, observation, type, scan ? fileName : null, scan ? null : fileName);
            // For example, type PI1 on a section goes to Picture\Sec, CLI on a node to Video\Nod,
            // and SCA to Module\ScanEx\ followed by the file name, which holds a file named
            // scan.dat.
            string folder = scan ? @"Module\ScanEx\" + fileName : (type == "CLI" ? @"Video\" : @"Picture\") + (section ? "Sec" : "Nod");
            // A negative size adds the media row with no file behind it.
            if (size >= 0)
                WriteFile(Path.Combine(Root, "Projects", project, folder.Replace('\\', Path.DirectorySeparatorChar), scan ? "scan.dat" : fileName), size);
            return media;
        }

        /// <summary>
        /// The distribution of the set onto disks of the size, with its progress and logs.
        /// </summary>
        public MediaDistribution NewDistribution(long mediaSize)
        {
            // Each progress text is collected in Progress.
            return new MediaDistribution
            {
                MediaSet = MediaSet,
                MediaSize = mediaSize,
                AutorunFolder = Path.Combine(Root, "autorun"),
                ProtocolRoot = Path.Combine(Root, "media"),
                ShowProgress = (sender, text, color, style, option) => Progress.Add(text),
            };
        }

        public List<string> Progress { get; } = new List<string>();

        public bool Distribute(MediaDistribution distribution)
        {
            // The name matches MediaSet.Name, and the disks land under Root\media\Set as Disk
            // expects.
            return distribution.Distribute("Set", Path.Combine(Root, "media"));
        }
    }
}
