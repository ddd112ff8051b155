/*
 * Tests how the full distribution prepares every disk for the viewer. The constructor adds a
 * project with two 150000-byte pictures, expected on disks of 400000 bytes to fill two disks, and
 * adds a SYSLIST row named "Orphan". The tests read the copied system database, the project
 * database and Program.config on each disk. They check error reporting with an unknown template,
 * and that UpdateViewerProject counts a disk whose config is missing.
 */
using System;
using System.IO;
using TORLATIX.Core;
using Xunit;

namespace TORLATIX.ValvaRia.MediaDistribution.Tests
{
    public class ViewerTests
    {
        private readonly SampleSet m_set = new SampleSet();

        public ViewerTests()
        {
            m_set.AddProject("Demo");
            m_set.AddMedia("Demo", "S1", "PI1", "p1.jpg", 150000);
            m_set.AddMedia("Demo", "S2", "PI1", "p2.jpg", 150000);
            // A list row that the disks are expected to drop, since each disk's SYSLIST must end
            // up empty.
            TestData.Execute(m_set.SystemDatabase, "INSERT INTO SYSLIST (LIST_Name, LIST_Item) VALUES ('Orphan', 'x')");
        }

        private string SystemDatabase(int disk) => m_set.OnDisk(disk, @"System\ProgramData\TORLATIX\Common\Resources\sqlCE\WCSYS.DB3");

        private BaseConfig Config(int disk) => new BaseConfig(null, "Program.config", m_set.OnDisk(disk, @"System\ProgramData\TORLATIX\ValvaRiaVX\Config"));

        [Fact]
        public void PreparesEveryDiskForTheViewer()
        {
            // False means the distribution succeeded.
            Assert.False(m_set.Distribute(m_set.NewDistribution(400000)));

            Assert.Equal(2, m_set.MediaSet.Disks.Count);
            object project = TestData.Scalar(m_set.Database("Demo"), "SELECT PRJ_PK FROM PROJECT");
            foreach (int disk in new[] { 1, 2 })
            {
                // Of the two SYSTPL rows, only the template that the project uses is kept on each
                // disk.
                Assert.Equal(SampleSet.UsedTemplate.ToString(), TestData.Scalar(SystemDatabase(disk), "SELECT group_concat(TPL_PK) FROM SYSTPL"));
                Assert.Equal(0L, TestData.Scalar(SystemDatabase(disk), "SELECT count(*) FROM SYSLIST"));
                // One PROJDIR row per project, made of its key and PRJ_PK.
                Assert.Equal("Demo|" + project, TestData.Scalar(SystemDatabase(disk), "SELECT group_concat(PDIR_Key || '|' || PDIR_PK) FROM PROJDIR"));
                // The copied project points four folders up, to Projects\Demo, and keeps its meta
                // database name.
                Assert.Equal(@"..\..\..\..\Projects\Demo|Demo_Meta.db3", TestData.Scalar(m_set.OnDisk(disk, @"Projects\Demo\DB\Demo.db3"), "SELECT PRJ_Path || '|' || PRJ_MetaDatabase FROM PROJECT"));
                Assert.Equal(new object[] { "Default_Viewer" }, Config(disk).Get("Profiles", "LastUsed", null));
                Assert.Equal(new object[] { "True" }, Config(disk).Get("Login", "AutoLogin", null));
                // The web user set in SampleSet is cleared on the disk.
                Assert.Equal(new object[] { "" }, Config(disk).Get("Settings", "ValvaRiaWebUser", null));
            }
        }

        [Fact]
        public void ReportsMissingTemplatesAndGivesRehabProjectsTheirProfile()
        {
            // S3's inspection names a template that is not in SYSTPL.
            m_set.AddMedia("Demo", "S3", "PI1", "p3.jpg", 10, template: Guid.NewGuid());
            // A JOBPOS row makes the project take the Rehab viewer profile.
            TestData.Execute(m_set.Database("Demo"), "INSERT INTO JOBPOS (POS_PK) VALUES (@p0)", Guid.NewGuid());
            var distribution = m_set.NewDistribution(400000);

            // True here means it finished with errors.
            Assert.True(m_set.Distribute(distribution));

            Assert.Contains("Missing template", File.ReadAllText(distribution.ErrorLogFile));
            Assert.Contains("distributed with errors", File.ReadAllText(distribution.ProcessLogFile));
            Assert.Equal(new object[] { "Default_Viewer_Rehab" }, Config(1).Get("Profiles", "LastUsed", null));
        }

        [Fact]
        public void CountsADiskWithoutProgramConfigAndUpdatesTheOthers()
        {
            var distribution = m_set.NewDistribution(400000);
            m_set.Distribute(distribution);
            // Disk 2 loses its Program.config, and disk 1 gets a PROJDIR row that belongs to no
            // project.
            File.Delete(m_set.OnDisk(2, @"System\ProgramData\TORLATIX\ValvaRiaVX\Config\Program.config"));
            TestData.Execute(SystemDatabase(1), "INSERT INTO PROJDIR (PDIR_PK, PDIR_Key) VALUES (@p0, 'Stray')", Guid.NewGuid());

            // The result is 1, which the test takes to count the disk without Program.config.
            Assert.Equal(1, distribution.UpdateViewerProject("Set"));

            // The stray row is removed, leaving only the Demo project.
            Assert.Equal(1L, TestData.Scalar(SystemDatabase(1), "SELECT count(*) FROM PROJDIR"));
        }
    }
}
