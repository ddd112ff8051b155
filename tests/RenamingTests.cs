/*
 * Tests renaming during distribution. A "SectionPicture" pattern is saved under "Inspection" in
 * the set's Program.config, and the distribution is pointed at it. The test checks that each
 * section picture gets a new name on disk, in the copied database and in the index, while the
 * video keeps its name.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TORLATIX.Core;
using Xunit;

namespace TORLATIX.ValvaRia.MediaDistribution.Tests
{
    public class RenamingTests
    {
        [Fact]
        public void RenamesSectionPicturesByThePatternAndKeepsOtherNames()
        {
            var set = new SampleSet();
            var config = new BaseConfig(null, "Program.config", set.ConfigFolder);
            // Saved where the distribution reads its patterns, the config folder of the sample
            // set.
            new MediaNaming(config, "Inspection").SaveComposition("SectionPicture", new List<NamingPart>
            {
                new NamingPart { PART_Type = "STR", PART_Text = "Pic_", PART_Use = true },
                new NamingPart { PART_Type = "FLD", PART_Text = "[OBJ_Key]", PART_Use = true },
                new NamingPart { PART_Type = "CNT", PART_Text = "000[1-999]", PART_Use = true },
            });
            config.Save();
            set.AddProject("Demo");
            var pictures = new[] { "a.jpg", "b.jpg", "c.jpg" }.Select(name => set.AddMedia("Demo", "S1", "PI1", name, 100)).ToArray();
            // A video of the same section, which the picture pattern must leave untouched.
            set.AddMedia("Demo", "S1", "CLI", "v.mpg", 100);
            var distribution = set.NewDistribution(1000000);
            distribution.ExecuteRenaming = true;
            distribution.RenamingPattern = "Inspection";

            Assert.False(set.Distribute(distribution));

            string index = File.ReadAllText(set.OnDisk(1, "Set.Index.txt")).Replace('\\', '/');
            for (int i = 0; i < 3; i++)
            {
                // "Pic_" plus the key "S1" plus the counter "000[1-999]" gives Pic_S1001.jpg,
                // Pic_S1002.jpg and Pic_S1003.jpg, so the prefix "Pic_S100" covers all three.
                string name = "Pic_S100" + (i + 1) + ".jpg";
                Assert.True(File.Exists(set.OnDisk(1, @"Projects\Demo\Picture\Sec\" + name)), name);
                // The copied project database holds the new name in each picture's media row.
                Assert.Equal(name, TestData.Scalar(set.OnDisk(1, @"Projects\Demo\DB\Demo.db3"), "SELECT OMM_FileName FROM SECOBSMM WHERE OMM_PK = @p0", pictures[i]));
                // The index writes the folder as "Picture/SEC"; backslashes were turned into
                // slashes above so the check works on any separator.
                Assert.Contains("Picture/SEC/" + name, index);
            }
            // The old name is gone from the disk copy.
            Assert.False(File.Exists(set.OnDisk(1, @"Projects\Demo\Picture\Sec\a.jpg")));
            Assert.True(File.Exists(set.OnDisk(1, @"Projects\Demo\Video\Sec\v.mpg")));
        }
    }
}
