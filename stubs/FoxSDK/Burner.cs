// Stand-in for the FoxSDK disc burning SDK, which is not to be had on this machine. It has the
// members that MediaBurner calls and no burner device behind it. Its licence check refuses every
// key, so no data project can be created and nothing is ever burned.
using System.Collections.Generic;

namespace FoxSDK
{
    public enum ProjectType
    {
        Data,
    }

    public enum ErrorCode
    {
        NoFoxError = 0,
        NotLicensed = 1,
        NoProject = 2,
    }

    public class BurnOptions
    {
        public bool AutoErase { get; set; }
        public bool Bootable { get; set; }
        public bool TestBurn { get; set; }
        public bool PerformOPC { get; set; }
        public bool Joliet { get; set; }
        public bool RockRidge { get; set; }
        public bool EjectAfterBurn { get; set; }
        public int CacheSize { get; set; }
        public bool FinalizeDisk { get; set; }
        public string VolumeLabel { get; set; }
    }

    public class ISOExtendedOptions
    {
        public bool AllowLongISO9660Names { get; set; }
        public bool AllowLongJolietNames { get; set; }
        public bool AllowLowercaseNames { get; set; }
        public bool AllowManyDirectories { get; set; }
    }

    public class Burner
    {
        private static readonly Dictionary<ErrorCode, string> Texts = new Dictionary<ErrorCode, string>
        {
            { ErrorCode.NoFoxError, "No error." },
            { ErrorCode.NotLicensed, "The burning library is not licensed: the licence key was refused." },
            { ErrorCode.NoProject, "No data project has been created." },
        };

        private ErrorCode m_lastError;
        private bool m_licensed;
        private bool m_hasProject;

        public string Language { get; set; }

        public string BurnDevice { get; set; }

        public BurnOptions Options { get; private set; } = new BurnOptions();

        public ISOExtendedOptions ISOExOptions { get; private set; } = new ISOExtendedOptions();

        public void ClearAll()
        {
            Options = new BurnOptions();
            ISOExOptions = new ISOExtendedOptions();
            m_hasProject = false;
            m_lastError = ErrorCode.NoFoxError;
        }

        /// <summary>
        /// The licence check: no key is accepted here.
        /// </summary>
        public void Initialize(string licenseKey)
        {
            m_licensed = false;
            m_lastError = ErrorCode.NotLicensed;
        }

        public bool CreateProject(ProjectType type)
        {
            m_hasProject = m_licensed;
            m_lastError = m_licensed ? ErrorCode.NoFoxError : ErrorCode.NotLicensed;
            return m_hasProject;
        }

        public void AddDir(string folder, string discPath, string mask)
        {
            RequireProject();
        }

        public void AddFile(string file, string discPath, string name)
        {
            RequireProject();
        }

        public void Prepare()
        {
            RequireProject();
        }

        public void Burn()
        {
            RequireProject();
        }

        public void Abort()
        {
            m_hasProject = false;
        }

        public void SetImageFilePath(string path)
        {
            RequireProject();
        }

        public ErrorCode GetLastError()
        {
            return m_lastError;
        }

        public string GetText(int code)
        {
            return Texts.TryGetValue((ErrorCode)code, out string text) ? text : "Error " + code + ".";
        }

        private void RequireProject()
        {
            if (!m_hasProject)
                m_lastError = ErrorCode.NoProject;
        }
    }
}
