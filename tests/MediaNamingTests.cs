/*
 * Tests MediaNaming, which stores named compositions of naming parts in a BaseConfig and composes
 * file names from them. The tests save a pattern, read it back from the file, preview it with
 * GetExample and compose names for several objects. They also check that a counter part wraps
 * around its range. GetSubDirTests checks how a file's folder is made relative to a root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TORLATIX.Core;
using TORLATIX.ValvaRia.Business;
using TORLATIX.ValvaRia.Data.EF;
using Xunit;

namespace TORLATIX.ValvaRia.MediaDistribution.Tests
{
    public class MediaNamingTests
    {
        /// <summary>
        /// Builds one naming part; use false turns the part off, as the random part below shows.
        /// </summary>
        private static NamingPart Part(string type, string text, bool use = true)
        {
            return new NamingPart { PART_Type = type, PART_Text = text, PART_Use = use };
        }

        [Fact]
        public void PatternSavedAndReadBackIsPreviewedAndComposed()
        {
            string folder = TestData.NewFolder();
            var config = new BaseConfig(null, "Naming.xml", folder);
            var naming = new MediaNaming(config, "Set");
            // Saves six parts under "Bild" first, so the five-part save after it must replace them
            // rather than add to them.
            naming.SaveComposition("Bild", Enumerable.Range(0, 6).Select(i => Part("STR", "old")).ToList());
            naming.SaveComposition("Bild", new List<NamingPart>
            {
                Part("FLD", "[OBJ_Key]"), Part("STR", "_"), Part("RDM", null, false), Part("CNT", "000[8-99]"), Part("DAT", "_yyyyMMdd"),
            });
            config.Save();

            var reread = new MediaNaming(new BaseConfig(null, "Naming.xml", folder), "Set");
            string today = DateTime.Now.ToString("yyyyMMdd");
            // The field part shows its text unchanged, the disabled random part is left out, and
            // "000[8-99]" starts at 8 padded to three digits, so the example is "[OBJ_Key]_008_"
            // followed by today's date.
            Assert.Equal("[OBJ_Key]_008_" + today, reread.GetExample("Bild"));

            List<NamingPart> parts = reread.GetNamingList("Bild");
            // Only the Section in the array gives [OBJ_Key] a value, and each call advances the
            // counter: 008, 009, 010.
            string[] names = new[] { "S1", "S2", "S3" }.Select(key => MediaNaming.ComposeName(parts,
                new BaseObjects[] { null, new SecObsMM(new SECOBSMM()), new Section(new SECTION { OBJ_Key = key }) })).ToArray();
            Assert.Equal(new[] { "S1_008_" + today, "S2_009_" + today, "S3_010_" + today }, names);
        }

        [Fact]
        public void CounterWrapsToItsMinimumAfterItsMaximum()
        {
            var naming = new MediaNaming(new BaseConfig(null, "Naming.xml", TestData.NewFolder()), "Set");
            naming.SaveComposition("Video", new List<NamingPart> { Part("CNT", "0[5-7]") });
            List<NamingPart> parts = naming.GetNamingList("Video");
            // "0[5-7]" counts 5, 6, 7, and the fourth call wraps back to the minimum of 5; the
            // single-digit format adds no padding.
            Assert.Equal(new[] { "5", "6", "7", "5" }, Enumerable.Range(0, 4).Select(i => MediaNaming.ComposeName(parts, null)));
        }
    }

    public class GetSubDirTests
    {
        [Fact]
        public void GivesFolderBelowRootOrNullOutsideIt()
        {
            string root = TestData.NewFolder();
            var lib = new ValvaRiaMediaDistributionLib();
            // The result is the file's folder relative to the root, without the file name.
            Assert.Equal(Path.Combine("Picture", "Sec"), lib.GetSubDir(Path.Combine(root, "Picture", "Sec", "a.jpg"), root));
            Assert.Null(lib.GetSubDir(Path.Combine(Path.GetTempPath(), "Other", "a.jpg"), root));
            // A sibling folder whose name begins with the root's name is outside it too.
            Assert.Null(lib.GetSubDir(Path.Combine(root + "2", "a.jpg"), root));
        }
    }
}
