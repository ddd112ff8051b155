using System;
using System.Runtime.InteropServices;

namespace TORLATIX.ValvaRia.MediaDistribution
{
    /// <summary>
    /// Provide delete, rename and move shell functions
    /// </summary>
    public class ShellProvider
    {
        #region Structures and enums
        /// <summary>
        /// The values must equal the shell's FO_* function codes, because wFunc is passed to
        /// SHFileOperation unchanged.
        /// </summary>
        private enum FO_Func : uint
        {
            FO_MOVE = 0x0001,
            FO_COPY = 0x0002,
            FO_DELETE = 0x0003,
            FO_RENAME = 0x0004
        }

        /// <summary>
        /// ushort to match the 16-bit FILEOP_FLAGS field of the native structure; a wider type
        /// would shift every field after it.
        /// </summary>
        private enum FILEOP_FLAGS_ENUM : ushort
        {
            FOF_MULTIDESTFILES = 0x0001,
            FOF_CONFIRMMOUSE = 0x0002,
            FOF_SILENT = 0X0004,
            FOF_RENAMEONCOLLISION = 0x0008,
            FOF_NOCONFIRMATION = 0x0010,
            FOF_WANTMAPPINGHANDLE = 0x0020,
            FOF_ALLOWUNDO = 0x0040,
            FOF_FILESONLY = 0X0080,
            FOF_SIMPLEPROGRESS = 0x0100,
            FOF_NOCONFIRMMKDIR = 0x0200,
            FOF_NOERRORUI = 0x0400,
            FOF_NOCOPYSECURITYATTRIBS = 0x0800,
            FOF_NORECURSION = 0x1000,
            FOF_NO_CONNECTED_ELEMENTS = 0x2000,
            FOF_WANTNUKEWARNING = 0x4000,
            FOF_NORECURSEREPARSE = 0x8000
        }

        /// <summary>
        /// File operation structure for the SHFileOperation method.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            /// <summary>
            /// Marshalled as 4 bytes so the layout matches the native UINT wFunc.
            /// </summary>
            [MarshalAs(UnmanagedType.U4)]
            public int wFunc;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pFROM;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pTo;
            public FILEOP_FLAGS_ENUM fFlags;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fAnyOperationsAborted;
            /// <summary>
            /// Declared as int, so it holds a handle only when 32-bit pointers are used.
            /// </summary>
            public int hNameMappings;
            public string lpszProgressTitle;
        }
        #endregion

        #region Native PINvoke method
        /// <summary>
        /// Method for rename, delete, move and copy files and folders.
        /// </summary>
        /// <param name="lpFileOp">File operation structure.</param>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation([In] ref SHFILEOPSTRUCT lpFileOp);
        #endregion

        #region Public methods

        /// <summary>
        /// Delete a file or folder
        /// </summary>
        /// <param name="sPath">path to delete</param>
        /// <param name="bMoveToBin">move do recycle bin</param>
        /// <param name="bWithDialog">shows dialog</param>
        /// <returns>0 on success, else the shell's error code</returns>
        public int Delete(string sPath, bool bMoveToBin, bool bWithDialog)
        {
            // FOF_ALLOWUNDO sends the deleted items to the Recycle Bin. FOF_NOCONFIRMATION
            // suppresses the confirmation prompt only when no dialog is wanted.
            return RunFileOperation(sPath, string.Empty, FO_Func.FO_DELETE,(bMoveToBin == true ? FILEOP_FLAGS_ENUM.FOF_ALLOWUNDO : 0) | (bWithDialog == false ? FILEOP_FLAGS_ENUM.FOF_NOCONFIRMATION : 0));
        }
        /// <summary>
        /// Move file or folder
        /// </summary>
        /// <param name="sSource">source path</param>
        /// <param name="sDestination">destination path</param>
        /// <param name="bWithDialog">with dialog</param>
        /// <returns>0 on success, else the shell's error code</returns>
        public int Move(string sSource, string sDestination, bool bWithDialog)
        {
            return RunFileOperation(sSource, sDestination, FO_Func.FO_MOVE, bWithDialog == false ? FILEOP_FLAGS_ENUM.FOF_NOCONFIRMATION : 0);
        }
        /// <summary>
        /// Copy file or folder
        /// </summary>
        /// <param name="sSource">source path</param>
        /// <param name="sDestination">destination path</param>
        /// <param name="bWithDialog">with dialog</param>
        /// <returns>0 on success, else the shell's error code</returns>
        public int Copy(string sSource, string sDestination, bool bWithDialog)
        {
            // A simple progress display; FOF_NOCONFIRMATION suppresses the overwrite prompt only
            // when no dialog is wanted.
            return RunFileOperation(sSource, sDestination, FO_Func.FO_COPY, FILEOP_FLAGS_ENUM.FOF_SIMPLEPROGRESS | (bWithDialog == false ? FILEOP_FLAGS_ENUM.FOF_NOCONFIRMATION : 0));
        }

        /// <summary>
        /// Rename file or folder
        /// </summary>
        /// <param name="sSource">source path</param>
        /// <param name="sDestination">destination path</param>
        /// <param name="bWithDialog">with dialog</param>
        /// <returns>0 on success, else the shell's error code</returns>
        public int Rename(string sSource, string sDestination, bool bWithDialog)
        {
            return RunFileOperation(sSource, sDestination, FO_Func.FO_RENAME, bWithDialog == false ? FILEOP_FLAGS_ENUM.FOF_NOCONFIRMATION : 0);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Run the methods
        /// </summary>
        /// <param name="sSource"></param>
        /// <param name="sDestination"></param>
        /// <param name="func"></param>
        /// <param name="flags"></param>
        /// <returns></returns>
        private int RunFileOperation(string sSource, string sDestination, FO_Func func, FILEOP_FLAGS_ENUM flags)
        {
            // hwnd is zero, so any shell dialog has no owner window.
            SHFILEOPSTRUCT oFileOpStruct = new SHFILEOPSTRUCT();
            oFileOpStruct.hwnd = IntPtr.Zero;
            oFileOpStruct.wFunc = (int)func;
            // The shell expects a list ending in two null characters. The marshaller adds one and
            // this adds the other; without it the shell reads past the end of the string.
            oFileOpStruct.pFROM = sSource + '\0';
            // Delete passes an empty destination, which gives a double-null empty list.
            oFileOpStruct.pTo = sDestination + '\0';
            oFileOpStruct.fFlags = flags;
            
            // The shell's return code is handed on by the public methods: 0 on success.
            return SHFileOperation(ref oFileOpStruct);
        }
        #endregion
    }
}
