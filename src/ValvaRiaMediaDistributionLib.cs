using System;
using System.IO;

namespace TORLATIX.ValvaRia.MediaDistribution
{
    public class ValvaRiaMediaDistributionLib
    {
        public string GetSubDir(string filePath, string root)
        {
            // The comparison is culture-sensitive and case-sensitive. Example: C:\P\a\b\f.jpg with
            // root C:\P gives "a\b". A path outside root, also in a sibling folder such as C:\P2,
            // gives null.
            if (filePath.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
            {
                return Path.GetDirectoryName(filePath).Substring(root.Length).Trim(Path.DirectorySeparatorChar);
            }
            return null;
        }
    }
}
