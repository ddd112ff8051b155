/*
 * Tests ShellProvider's copy, move, rename and delete on a fresh temp folder holding a.txt and
 * dir/sub/b.txt. Each call returns 0 on success, and the tests check the resulting tree with
 * Entries. Delete with a true second argument sends the item to the trash under
 * HOME/.local/share/Trash/files, so WithHome points HOME at the test folder for those calls. A
 * path that does not exist must give a nonzero code and leave the tree unchanged.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace TORLATIX.ValvaRia.MediaDistribution.Tests
{
    public class ShellProviderTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts from its own folder and
        /// files.
        /// </summary>
        private readonly ShellProvider m_shell = new ShellProvider();
        private readonly string m_root = TestData.NewFolder();
        private readonly string m_file;
        private readonly string m_folder;

        public ShellProviderTests()
        {
            m_file = Path.Combine(m_root, "a.txt");
            File.WriteAllText(m_file, "a");
            m_folder = Path.Combine(m_root, "dir");
            Directory.CreateDirectory(Path.Combine(m_folder, "sub"));
            File.WriteAllText(Path.Combine(m_folder, "sub", "b.txt"), "b");
        }

        [Fact]
        public void CopiesAFileIntoAFolderAndAFolderToANewName()
        {
            string target = Directory.CreateDirectory(Path.Combine(m_root, "target")).FullName;
            // A file copied onto an existing folder goes into it under its own name, while a
            // folder copied to a path that does not exist takes that path as its new name.
            Assert.Equal(0, m_shell.Copy(m_file, target, false));
            m_shell.Copy(m_folder, Path.Combine(m_root, "copy"), false);

            Assert.Equal("a", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(m_root, "copy", "sub", "b.txt")));
            // Copying leaves both sources in place.
            Assert.True(File.Exists(m_file) && Directory.Exists(m_folder));
        }

        [Fact]
        public void MovesAFileToANewNameAndAFolderIntoAFolder()
        {
            string target = Directory.CreateDirectory(Path.Combine(m_root, "target")).FullName;
            // Moving is the other way round: the file takes the new name c.txt, and the folder
            // goes into the existing target as "dir".
            m_shell.Move(m_file, Path.Combine(target, "c.txt"), false);
            m_shell.Move(m_folder, target, false);

            Assert.Equal("a", File.ReadAllText(Path.Combine(target, "c.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(target, "dir", "sub", "b.txt")));
            Assert.False(File.Exists(m_file) || Directory.Exists(m_folder));
        }

        [Fact]
        public void RenamesAFileAndAFolder()
        {
            m_shell.Rename(m_file, Path.Combine(m_root, "c.txt"), false);
            m_shell.Rename(m_folder, Path.Combine(m_root, "dir2"), false);

            // Only the two renamed entries remain at the top level.
            Assert.Equal(new[] { "c.txt", "dir2" }, Entries(m_root, SearchOption.TopDirectoryOnly));
            Assert.Equal("b", File.ReadAllText(Path.Combine(m_root, "dir2", "sub", "b.txt")));
        }

        [Fact]
        public void DeletesAFileAndAFolderOrMovesThemToTheTrash()
        {
            WithHome(m_root, () =>
            {
                // The true second argument sends a.txt to the trash, while the folder, passed with
                // false, is deleted outright.
                m_shell.Delete(m_file, true, false);
                m_shell.Delete(m_folder, false, false);
            });

            string trash = Path.Combine(m_root, ".local", "share", "Trash", "files");
            // Only the .local folder, created for the trash, is left at the top.
            Assert.Equal(new[] { ".local" }, Entries(m_root, SearchOption.TopDirectoryOnly));
            Assert.Equal(new[] { "a.txt" }, Entries(trash, SearchOption.AllDirectories));
            Assert.Equal("a", File.ReadAllText(Path.Combine(trash, "a.txt")));
        }

        [Fact]
        public void LeavesTheFileSystemAsItWasWhenThePathDoesNotExist()
        {
            string missing = Path.Combine(m_root, "missing");
            // A listing taken before the calls, compared with the one after them.
            string[] before = Entries(m_root, SearchOption.AllDirectories);
            WithHome(m_root, () =>
            {
                // Each call hands the shell's error code back to its caller.
                Assert.NotEqual(0, m_shell.Copy(missing, m_folder, false));
                Assert.NotEqual(0, m_shell.Move(missing, m_folder, false));
                Assert.NotEqual(0, m_shell.Rename(missing, Path.Combine(m_root, "b.txt"), false));
                Assert.NotEqual(0, m_shell.Delete(missing, true, false));
                Assert.NotEqual(0, m_shell.Delete(missing, false, false));
            });

            Assert.Equal(before, Entries(m_root, SearchOption.AllDirectories));
        }

        /// <summary>
        /// Lists paths relative to the folder, cutting off the folder and its separator, in sorted
        /// order so the comparisons do not depend on the listing order.
        /// </summary>
        private static string[] Entries(string folder, SearchOption option)
        {
            return Directory.GetFileSystemEntries(folder, "*", option).Select(e => e.Substring(folder.Length + 1)).OrderBy(e => e).ToArray();
        }

        /// <summary>
        /// The trash folder is found through HOME when the shell is called.
        /// </summary>
        private static void WithHome(string home, Action action)
        {
            // The old HOME is put back in finally, so a failing action does not leave it pointing
            // at the test folder.
            string old = Environment.GetEnvironmentVariable("HOME");
            Environment.SetEnvironmentVariable("HOME", home);
            try
            {
                action();
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", old);
            }
        }
    }
}
