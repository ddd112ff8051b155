using System;
using System.IO;

namespace TORLATIX.ValvaRia.CommonBase
{
    /// <summary>
    /// Where the installed program and its data live; the calling program can set them.
    /// </summary>
    public static class VXRootPathsProvider
    {
        public static string ApplicationRootPath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TORLATIX");

        public static string DocumentsRootPath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TORLATIX");
    }

    public static class TORLATIXCommon
    {
        public static class Application
        {
            /// <summary>
            /// The title of the program's windows; the calling program can set it.
            /// </summary>
            public static string Title { get; set; } = "TORLATIX ValvaRia";
        }
    }

    /// <summary>
    /// The folder tree of a project.
    /// </summary>
    public class V9FileStructure
    {
        private static readonly string[] Folders =
        {
            "DB", @"Misc\Report", @"Misc\Docu", @"Picture\Sec", @"Picture\Nod", @"Picture\Project",
            @"Video\Sec", @"Video\Nod", @"Module\ScanEx", @"Module\Laser", @"Module\CleverScan",
        };

        private readonly string m_projectPath;

        public V9FileStructure(string projectPath)
        {
            m_projectPath = projectPath;
        }

        public void Create()
        {
            foreach (string folder in Folders)
                Directory.CreateDirectory(Path.Combine(m_projectPath, folder));
        }
    }
}
