/*
 * Tests the light distribution, which puts a viewer, a CleverScan folder and dispatcher-built data
 * on the disk in place of the full program data. The constructor builds a one-picture project,
 * files for the viewer and CleverScan folders, and a distribution set to the light version. It
 * also installs a static dispatcher that writes objects.json into a shared temp folder. Dispose
 * clears that handler and folder, so no other test sees them. A false result from Distribute means
 * success here, and true means it stopped.
 */
using System;
using System.IO;
using TORLATIX.Core;
using TORLATIX.ValvaRia.CommonBase;
using TORLATIX.ValvaRia.Database;
using Xunit;

namespace TORLATIX.ValvaRia.MediaDistribution.Tests
{
    public class LightViewerTests : IDisposable
    {
        /// <summary>
        /// Static and shared by every test of the class, so the constructor and Dispose both delete
        /// it; objects.json written here is expected on disk 1 under data.
        /// </summary>
        private static readonly string DispatcherFolder = Path.Combine(Path.GetTempPath(), "TORLATIX", "LightViewer");
        private readonly SampleSet m_set = new SampleSet();
        private readonly MediaDistribution m_distribution;

        public LightViewerTests()
        {
            string root = m_set.AddProject("Demo");
            m_set.AddMedia("Demo", "S1", "PI1", "p1.jpg", 100);
            SampleSet.WriteFile(Path.Combine(root, "ValvaRia3D", "export.x3d"), 100);
            SampleSet.WriteFile(Path.Combine(m_set.Root, "light", "Viewer.exe"), 100);
            SampleSet.WriteFile(Path.Combine(m_set.Root, "cleverscan", "CleverScan.dll"), 100);
            // One million bytes per disk is far more than the few hundred bytes written, so
            // everything the tests check lands on disk 1.
            m_distribution = m_set.NewDistribution(1000000);
            m_distribution.DistributeAsLightVersion = true;
            m_distribution.LightViewerPath = Path.Combine(m_set.Root, "light");
            m_distribution.CleverScanPath = Path.Combine(m_set.Root, "cleverscan");
            // Removes any objects.json left by an earlier test, so the file found on disk comes
            // from this run's dispatcher.
            CoreLib.DeleteDirectory(DispatcherFolder);
            // The calling program's dispatcher builds the viewer data of the open project database.
            MediaDistribution.OnDispatcher = (sender, type, option, args) =>
            {
                // The handler checks the request type and that the first argument is a
                // UserDatabase, then reports success by returning true.
                Assert.Equal("DISTRIBUTE_LIGHT_VIEWER", type);
                Assert.IsType<UserDatabase>(args[0]);
                SampleSet.WriteFile(Path.Combine(DispatcherFolder, "data", "objects.json"), 100);
                return true;
            };
        }

        public void Dispose()
        {
            // OnDispatcher is static, so it is reset here; otherwise later test classes would run
            // with this handler.
            MediaDistribution.OnDispatcher = null;
            CoreLib.DeleteDirectory(DispatcherFolder);
        }

        [Fact]
        public void DistributesALightSet()
        {
            // CloseDialogs returns the titles of the dialogs it closed, so an empty result means
            // none was shown.
            Assert.Empty(Dialogs.CloseDialogs(() => Assert.False(m_set.Distribute(m_distribution))));

            Assert.True(File.Exists(m_set.OnDisk(1, @"System\Viewer.exe")));
            Assert.True(File.Exists(m_set.OnDisk(1, @"System\CleverScan\CleverScan.dll")));
            Assert.True(File.Exists(m_set.OnDisk(1, @"data\objects.json")));
            Assert.True(File.Exists(m_set.OnDisk(1, @"Projects\Demo\Picture\Sec\p1.jpg")));
            // The light set leaves out the ProgramData tree that a full distribution writes under
            // System.
            Assert.False(Directory.Exists(m_set.OnDisk(1, @"System\ProgramData")));
        }

        [Fact]
        public void StopsWithoutADispatcher()
        {
            // With no handler, the distribution has nothing to build the viewer data with and
            // returns true.
            MediaDistribution.OnDispatcher = null;

            Assert.True(m_set.Distribute(m_distribution));

            Assert.Contains("Quitting media distribution!", File.ReadAllText(m_distribution.ProcessLogFile));
        }

        [Fact]
        public void GoesOnWithoutTheCleverScanFolder()
        {
            m_distribution.CleverScanPath = Path.Combine(m_set.Root, "missing");

            // Exactly one dialog, titled with the application title, is shown, and the
            // distribution goes on.
            Assert.Equal(new[] { TORLATIXCommon.Application.Title }, Dialogs.CloseDialogs(() => m_set.Distribute(m_distribution)));

            Assert.Contains(m_distribution.CleverScanPath, File.ReadAllText(m_distribution.ErrorLogFile));
            Assert.True(File.Exists(m_set.OnDisk(1, @"data\objects.json")));
        }
    }
}
