// The calling program's part of a media distribution, and no more: it builds the media set of the
// given project folders, sets the distribution up, prints its progress and distributes the set.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using TORLATIX.Core;
using TORLATIX.Data;
using TORLATIX.ValvaRia.CommonBase;
using TORLATIX.ValvaRia.MediaDistribution;

internal static class Program
{
    /// <summary>
    /// The trailing dots stand for one or more project folders; the seven positional arguments come
    /// first and the optional --rename with its pattern name comes last.
    /// </summary>
    private const string Usage =
        "Usage: MediaDistributionExample <set name> <media folder> <media size MB> <program folder> <data folder> <autorun folder> <project folder>... [--rename <pattern name>]";

    private static int Main(string[] args)
    {
        // Everything before --rename counts as positional, and only the one argument after it is
        // the pattern: for "S M 700 P D A Proj --rename X" renameAt is 7, pattern is X and
        // positional keeps seven items.
        int renameAt = Array.IndexOf(args, "--rename");
        string pattern = renameAt >= 0 && renameAt + 1 < args.Length ? args[renameAt + 1] : null;
        string[] positional = renameAt >= 0 ? args.Take(renameAt).ToArray() : args;
        // Needs six fixed arguments plus at least one project folder, a whole number of megabytes,
        // and a pattern whenever --rename appears; otherwise the usage goes to standard error with
        // exit code 2.
        if (positional.Length < 7 || !long.TryParse(positional[2], out long sizeMB) || (renameAt >= 0 && pattern == null))
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        string setName = positional[0];
        string mediaFolder = Path.GetFullPath(positional[1]);
        // Both roots are static settings, so they hold for all code in the process that reads them
        // afterwards.
        VXRootPathsProvider.ApplicationRootPath = Path.GetFullPath(positional[3]);
        VXRootPathsProvider.DocumentsRootPath = Path.GetFullPath(positional[4]);

        var mediaSet = new MediaSet { Name = setName, CreationDate = DateTime.Now, Creator = Environment.UserName };
        foreach (string folder in positional.Skip(6))
        {
            // The trailing separator is cut so that GetFileName yields the last folder name:
            // C:\Work\Proj1\ gives root C:\Work\Proj1 and name Proj1, which becomes the project's
            // key, ID and names.
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            string name = Path.GetFileName(root);
            mediaSet.Projects[name] = new MediaSet.ProjectItem
            {
                PROJ_ID = name,
                PROJ_Name = name,
                PROJ_OrigName = name,
                PROJ_Root = root,
                PROJ_Size = CoreLib.DirectorySize(root, "*", true),
                PROJ_Disperse = true,
                PROJ_DbType = DatabaseType.SQLite,
            };
        }

        using (var distribution = new MediaDistribution
        {
            MediaSet = mediaSet,
            MediaType = 11,
            MediaSize = sizeMB * (long)MediaSet.ConvertValue,
            AutorunFolder = Path.GetFullPath(positional[5]),
            ProtocolRoot = mediaFolder,
            ExecuteRenaming = pattern != null,
            RenamingPattern = pattern,
            ShowProgress = ShowProgress,
        })
        {
            // Distribute answers true when errors occurred, which gives exit code 1; the disks are
            // then listed from the media set.
            bool errors = distribution.Distribute(setName, mediaFolder);
            // Ends the progress line, since ShowProgress writes its text without line breaks.
            Console.WriteLine();
            foreach (MediaSet.Disk disk in mediaSet.Disks)
                Console.WriteLine(disk.Name + ": " + disk.Folder);
            Console.WriteLine(errors ? "Distributed with errors: see " + distribution.ErrorLogFile : "Distributed without errors.");
            return errors ? 1 : 0;
        }
    }

    private static void ShowProgress(object sender, string text, Color foreColor, FontStyle style, int option)
    {
        // Option 2 reports the size of each copied file; the messages and dots are enough here.
        if (option != 2)
            Console.Write(text);
    }
}
