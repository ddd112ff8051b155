using System;
using System.IO;
using System.Linq;

namespace TORLATIX.Core
{
    public static class CoreLib
    {
        /// <summary>
        /// Creates the folder with its parents. A failure throws, or with throwOnError false gives
        /// false.
        /// </summary>
        public static bool CreateDirectory(string path, bool throwOnError = true)
        {
            try
            {
                Directory.CreateDirectory(path);
                return true;
            }
            catch
            {
                if (throwOnError)
                    throw;
                return false;
            }
        }

        /// <summary>
        /// Deletes the folder with all it holds; true when it is gone.
        /// </summary>
        public static bool DeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool DeleteFile(string path)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies a file, creating the target folder; false on failure.
        /// </summary>
        public static bool CopyFile(string source, string destination, bool overwrite = true)
        {
            try
            {
                Directory.CreateDirectory(GetDirectoryName(destination));
            }
            catch
            {
                return false;
            }
            return FastFileAction.Copy(source, destination, overwrite);
        }

        /// <summary>
        /// The copy that a user started; it has no dialog of its own here.
        /// </summary>
        public static bool CopyFileUI(string source, string destination, bool overwrite)
        {
            return CopyFile(source, destination, overwrite);
        }

        public static bool CopyFileFast(string source, string destination, bool overwrite)
        {
            return FastFileAction.Copy(source, destination, overwrite);
        }

        /// <summary>
        /// Copies the files of a folder, and with recursive those of its subfolders, into the
        /// destination; false when any file fails.
        /// </summary>
        public static bool CopyDirectory(string source, string destination, bool overwrite, bool recursive = true)
        {
            bool ok = true;
            var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            foreach (string file in Directory.GetFiles(source, "*", option))
            {
                ok &= CopyFile(file, Path.Combine(destination, file.Substring(source.Length).TrimStart('\\', '/')), overwrite);
            }
            return ok;
        }

        /// <summary>
        /// The folder of a path, levels up: 1 is the folder that holds it.
        /// </summary>
        public static string GetDirectoryName(string path, int levels = 1)
        {
            for (int i = 0; i < levels && path != null; i++)
            {
                path = Path.GetDirectoryName(path);
            }
            return path;
        }

        /// <summary>
        /// Bytes of the files below a folder that match the pattern; 0 for a missing folder.
        /// </summary>
        public static long DirectorySize(string path, string pattern, bool recursive)
        {
            if (!Directory.Exists(path))
                return 0;
            var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            return Directory.GetFiles(path, pattern, option).Sum(f => new FileInfo(f).Length);
        }

        /// <summary>
        /// The part of a text at a 1-based index, cut by the delimiter (counted from the end when
        /// fromEnd); null when there is no such part.
        /// </summary>
        public static string PartOf(int index, string text, string delimiter, bool fromEnd)
        {
            if (text == null || index < 1)
                return null;
            string[] parts = text.Split(new[] { delimiter }, StringSplitOptions.None);
            if (index > parts.Length)
                return null;
            return fromEnd ? parts[parts.Length - index] : parts[index - 1];
        }

        public static bool IsDigit(string text)
        {
            return !string.IsNullOrEmpty(text) && text.All(char.IsDigit);
        }
    }

    public static class FastFileAction
    {
        /// <summary>
        /// Copies one file; false when it fails, never a throw.
        /// </summary>
        public static bool Copy(string source, string destination, bool overwrite)
        {
            try
            {
                File.Copy(source, destination, overwrite);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
