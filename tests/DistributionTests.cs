/*
 * xUnit tests that build sample projects with SampleSet and distribute their media onto disks of a
 * given byte capacity. Each test then checks the files, the index, the logs and the database
 * values found on each disk. The tests read Distribute's result as an error flag: it is false for
 * a clean run and true when a media row could not be collected.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace TORLATIX.ValvaRia.MediaDistribution.Tests
{
    public class DistributionTests
    {
        [Fact]
        public void DistributesProjectOntoTwoDisks()
        {
            var set = new SampleSet();
            string root = set.AddProject("Demo");
            // S1's media total 110020 bytes with the two side files, and S2's total 200000. Every
            // disk also receives the database, the report and the system files. At a capacity of
            // 400000, the test expects S2 not to fit beside S1.
            set.AddMedia("Demo", "S1", "PI1", "p1.jpg", 60000);
            set.AddMedia("Demo", "S1", "CLI", "v1.mpg", 50000);
            // This file and the csv below have no media row. They sit in Video\Sec, the folder
            // MediaFile.GetPath picks for CLI media, and the asserts expect them to go to DISK1
            // with v1.mpg.
            SampleSet.WriteFile(Path.Combine(root, "Video", "Sec", "v1.txt"), 10);
            SampleSet.WriteFile(Path.Combine(root, "Video", "Sec", "v1.csv"), 10);
            // The key of this media row is kept so that every disk's database copy can be queried
            // for the disk it was assigned.
            Guid second = set.AddMedia("Demo", "S2", "PI1", "p2.jpg", 90000);
            set.AddMedia("Demo", "S2", "PI2", "p3.jpg", 90000);
            // A scan row names a folder, not a file; its 20000 bytes are expected as
            // Module\ScanEx\Scan1\scan.dat.
            set.AddMedia("Demo", "S2", "SCA", "Scan1", 20000);
            // Files under Misc are not media. The asserts expect them on every disk, not on one.
            SampleSet.WriteFile(Path.Combine(root, "Misc", "Report", "report.pdf"), 5000);

            Assert.False(set.Distribute(set.NewDistribution(400000)));

            Assert.Equal(2, set.MediaSet.Disks.Count);
            foreach (int disk in new[] { 1, 2 })
            {
                Assert.True(File.Exists(set.OnDisk(disk, @"Projects\Demo\DB\Demo.db3")));
                Assert.True(File.Exists(set.OnDisk(disk, @"Projects\Demo\Misc\Report\report.pdf")));
                Assert.Equal(100, new FileInfo(set.OnDisk(disk, @"System\ProgramFiles\TORLATIX\ValvaRiaVX\ValvaRiaVX.exe.config")).Length);
                Assert.True(File.Exists(set.OnDisk(disk, @"System\ProgramFiles\TORLATIX\dataroot.vx")));
                Assert.True(File.Exists(set.OnDisk(disk, "autorun.inf")));
                Assert.True(File.Exists(set.OnDisk(disk, "DISK" + disk)));
                Assert.True(File.Exists(set.OnDisk(disk, "Set.Index.txt")));
                // Each disk's database copy, not only DISK2's, must record DISK2 for the second
                // row.
                Assert.Equal("DISK2", TestData.Scalar(set.OnDisk(disk, @"Projects\Demo\DB\Demo.db3"), "SELECT OMM_TargetDisk FROM SECOBSMM WHERE OMM_PK = @p0", second));
            }
            foreach (string file in new[] { @"Picture\Sec\p1.jpg", @"Video\Sec\v1.mpg", @"Video\Sec\v1.txt", @"Video\Sec\v1.csv" })
                Assert.True(File.Exists(set.OnDisk(1, @"Projects\Demo\" + file)), file);
            // The second object's files and its scan folder don't fit beside the first: all go to DISK2.
            foreach (string file in new[] { @"Picture\Sec\p2.jpg", @"Picture\Sec\p3.jpg", @"Module\ScanEx\Scan1\scan.dat" })
            {
                Assert.False(File.Exists(set.OnDisk(1, @"Projects\Demo\" + file)), file);
                Assert.True(File.Exists(set.OnDisk(2, @"Projects\Demo\" + file)), file);
            }
            // Backslashes are mapped to slashes so that the expected lines can be written in one
            // form.
            string[] index = File.ReadAllLines(set.OnDisk(2, "Set.Index.txt")).Select(l => l.Replace('\\', '/')).ToArray();
            // An index line has the form DISKn=path,size, OBJ=key. StartsWith is case-sensitive,
            // so the index must spell the folder SEC even though the disk folder is Sec.
            Assert.Contains(index, l => l.StartsWith("DISK1=Projects/Demo/Picture/SEC/p1.jpg,60000, OBJ=S1"));
            Assert.Contains(index, l => l.StartsWith("DISK2=Projects/Demo/Module/ScanEx/Scan1/scan.dat,20000"));
            // Besides the file lines, the index holds a line pairing DISK2 with that disk's own
            // path.
            Assert.Contains("DISK2=" + set.Disk(2), index);
            Assert.True(File.Exists(Path.Combine(set.Root, "media", "Set.MediaDistribution.Process.log")));
        }

        [Fact]
        public void SkipsFilesLargerThanTheMediaAndMissingMedia()
        {
            var set = new SampleSet();
            set.AddProject("Demo");
            // A single file larger than the whole 400000-byte capacity.
            set.AddMedia("Demo", "S1", "PI1", "huge.jpg", 500000);
            // Size -1 leaves the media row without a file, the missing media of the test name.
            set.AddMedia("Demo", "S2", "PI1", "missing.jpg", -1);
            set.AddMedia("Demo", "S3", "PI1", "small.jpg", 1000);
            var distribution = set.NewDistribution(400000);

            set.Distribute(distribution);

            // The oversized file raises FileOverrun and is left out, yet it opens no second disk.
            Assert.True(distribution.FileOverrun);
            Assert.Single(set.MediaSet.Disks);
            Assert.False(File.Exists(set.OnDisk(1, @"Projects\Demo\Picture\Sec\huge.jpg")));
            Assert.True(File.Exists(set.OnDisk(1, @"Projects\Demo\Picture\Sec\small.jpg")));
            Assert.Contains("huge.jpg", File.ReadAllText(distribution.ProcessLogFile));
        }

        [Fact]
        public void ReportsMediaThatCannotBeCollected()
        {
            var set = new SampleSet();
            set.AddProject("Demo");
            // A scan media row without its scan folder.
            set.AddMedia("Demo", "S1", "SCA", null, -1);
            var distribution = set.NewDistribution(400000);

            Assert.True(set.Distribute(distribution));

            Assert.Contains("ArgumentNullException", File.ReadAllText(distribution.ErrorLogFile));
        }

        [Fact]
        public void BringsAllDocumentsOfTheOriginalProject()
        {
            var set = new SampleSet();
            string original = set.AddProject("Demo");
            SampleSet.WriteFile(Path.Combine(original, "Misc", "Docu", "sub", "d.txt"), 10);
            // A filtered copy of the project, which lacks the original's documents.
            MediaSet.ProjectItem project = set.MediaSet.Projects["Demo"];
            // The filtered copy holds only the database, so its documents can come only from the
            // original folder.
            project.PROJ_Root = original + "_Filtered";
            Directory.CreateDirectory(Path.Combine(project.PROJ_Root, "DB"));
            File.Copy(set.Database("Demo"), Path.Combine(project.PROJ_Root, "DB", "Demo.db3"));
            project.PROJ_IncludeAllDocuments = true;

            set.Distribute(set.NewDistribution(1000000));

            // The original's Docu subfolder structure is kept, but it lands under the filtered
            // folder's name.
            Assert.True(File.Exists(set.OnDisk(1, @"Projects\Demo_Filtered\Misc\Docu\sub\d.txt")));
        }

        [Fact]
        public void DistributesAProjectWhoseFolderLacksTheOriginalName()
        {
            var set = new SampleSet();
            string original = set.AddProject("Demo");
            SampleSet.WriteFile(Path.Combine(original, "Misc", "Docu", "d.txt"), 10);
            MediaSet.ProjectItem project = set.MediaSet.Projects["Demo"];
            // The folder is renamed while the project stays keyed as Demo. The disk path follows
            // the folder name, Inspection.
            project.PROJ_Root = Path.Combine(set.Root, "Projects", "Inspection");
            Directory.Move(original, project.PROJ_Root);
            project.PROJ_IncludeAllDocuments = true;

            Assert.False(set.Distribute(set.NewDistribution(1000000)));

            Assert.True(File.Exists(set.OnDisk(1, @"Projects\Inspection\Misc\Docu\d.txt")));
        }
    }
}
