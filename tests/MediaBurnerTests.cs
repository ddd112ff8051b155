/*
 * Checks that an unlicensed MediaBurner shows one "Burner Error" dialog when constructed and that
 * a later burn shows nothing and changes no files.
 */
using System.IO;
using FoxSDK;
using Xunit;

namespace TORLATIX.ValvaRia.MediaDistribution.Tests
{
    public class MediaBurnerTests
    {
        [Fact]
        public void ShowsTheLicenceErrorAndBurnsNothing()
        {
            MediaBurner burner = null;
            // The dialog comes from the constructor, so the burner is kept for the steps below.
            Assert.Equal(new[] { "Burner Error" }, Dialogs.CloseDialogs(() => burner = new MediaBurner()));

            string folder = TestData.NewFolder();
            string file = Path.Combine(folder, "a.txt");
            File.WriteAllText(file, "a");
            Assert.Empty(Dialogs.CloseDialogs(() => burner.BurnDisk(folder, "DISK1", new[] { file })));
            // Adding to a disc without a project would have set NoProject.
            Assert.Equal(ErrorCode.NotLicensed, burner.GetLastError());
            // The source folder still holds just the one file it was given.
            Assert.Equal(new[] { file }, Directory.GetFiles(folder));
            burner.Abort();
        }
    }
}
