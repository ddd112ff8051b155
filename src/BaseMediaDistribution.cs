using TORLATIX.Core;
using TORLATIX.ValvaRia.Business;
using TORLATIX.ValvaRia.Database;
using System;
using System.Drawing;
using System.Data.SqlClient;
#if !USE_EF5
using DbEntityEntry = System.Data.Entity.Infrastructure.DbEntityEntry;
#endif


namespace TORLATIX.ValvaRia.MediaDistribution
{
    /// <summary>
    /// This is the base class used for media distribution or copy media process.
    /// This object has a mode: simulation. In simulation mode , inserts and updates in the database are ommited,
    /// the media file are not physically copied
    /// This object uses a file logger for errors and track of process
    /// </summary>
    public abstract class BaseMediaDistribution : IDisposable
    {

        /// <summary>
        /// Quota of records when simulation mode is set to True
        /// </summary>
        protected int m_simulationQuota = 10;

        /// <summary>
        /// Simulation mode
        /// For testing purposes the processing does not apply any change to the metadatabase
        /// In this mode we don't affect any user database 
        /// </summary>
        public bool SimulationMode
        {
            get { return m_simulationMode; }
            set
            {
                m_simulationMode = value;
            }
        }

        /// <summary>
        /// Quota of records in Simulation mode
        /// </summary>
        public int SimulationQuota
        {
            get { return m_simulationQuota; }
            set { m_simulationQuota = value; }
        }

        /// <summary>
        /// In Normal mode the process copies all involved files. This is time consuming.
        /// If FullCopyMode is false, only media created or modified are copied
        /// </summary>
        public bool FullCopyMode
        {
            get { return m_fullCopyMode; }
            set { m_fullCopyMode = value; }
        }

        /// <summary>
        /// Defines if duplicates of media (referenced by different data objects) are logged as errors
        /// </summary>
        public bool LogDuplicates
        {
            get { return m_logDuplicates; }
            set { m_logDuplicates = value; }
        }

        /// <summary>
        ///  Releases all resources used by the MediaProcessing process class
        /// </summary>
        public virtual void Dispose()
        {
            // Close the loggers
            CloseProcessLogger();
            CloseErrorLogger();
        }

        #region Logging

        /// <summary>
        /// Write a text in process and error log
        /// </summary>
        protected virtual void WriteLog(string text)
        {
            WriteProcessText(text);
            WriteErrorText(text);
        }

        /// <summary>
        /// Display the message in the progress
        /// </summary>
        protected virtual void ProgressMessage(string text, Color foreColor, FontStyle style, int option = 0)
        {
            m_showProgress?.Invoke(this, text, foreColor, style, option);
        }

        /// <summary>
        /// Display a number in the progress
        /// </summary>
        protected virtual void ProgressNumber(string number)
        {
            m_showProgress?.Invoke(this, number, Color.Green, FontStyle.Italic, 1);
        }

        /// <summary>
        /// Display a size in the progress
        /// </summary>
        protected virtual void ProgressSize(Int64 size)
        {
            m_showProgress?.Invoke(this, size.ToString(), Color.Green, FontStyle.Italic, 2);
        }
        #endregion logging

        #region ErrorLogger

        /// <summary>
        /// The file path where the operation writes the error log
        /// </summary>
        public string ErrorLogFile { get { return m_errorLoggerFile; } }

        /// <summary>
        /// Open the error logger to a file
        /// </summary>
        protected ErrorLogger OpenErrorLogger(string filePath)
        {
            CloseErrorLogger();
            try
            {
                m_errorLogger = new ErrorLogger();
                m_errorLogger.OpenWriter(filePath, true);
                m_errorLogger.WriteContentInfo();
                m_errorLogger.WriteProgramInfo();
                m_errorLoggerFile = filePath;
                return m_errorLogger;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Write a line in the error logger
        /// </summary>
        protected void WriteErrorLine(string header = null)
        {
            try
            {
                m_errorLogger.WriteLine(header);
                m_errorLogger.WriteNewLine();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Write a text in the error logger
        /// </summary>
        protected void WriteErrorText(string text, Exception err = null)
        {
            try
            {
                if (text != null)
                {
                    m_errorLogger.WriteText(text);
                    m_errorLogger.WriteNewLine();
                }
                if (err != null)
                {
                    m_errorLogger.WriteError(err);
                    m_errorLogger.WriteNewLine();
                    m_errorHappens = true;
                }
                m_errorLogger.Flush();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Write a line in the error logger and write the object information
        /// </summary>
        protected void WriteErrorText(string text, BaseObjects obj, ObjectState os, Exception err = null, Database.Database database = null)
        {
            try
            {
                if (m_errorLogger.WriteObjectState(obj, os, err))
                {
                    m_errorLogger.Flush();
                    // Signal the error
                    ProgressMessage("!", Color.Red, FontStyle.Bold);

                    // Make a roll back because the next statement will be an update
                    database?.Rollback();

                    // Get out
                    m_errorHappens = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Close the error logger
        /// </summary>
        protected void CloseErrorLogger()
        {
            m_errorLogger?.Dispose();
            m_errorLogger = null;
        }

        #endregion ErrorLogger

        #region Process Logger

        /// <summary>
        /// The file path where the operation writes the process log
        /// </summary>
        public string ProcessLogFile { get { return m_processLoggerFile; } }

        /// <summary>
        /// Open a file to store the process logging information
        /// </summary>
        protected ProcessLogger OpenProcessLogger(string filePath, bool redirectProcessLog = false)
        {
            CloseProcessLogger();
            m_redirectProcessLog = redirectProcessLog;
            if (!m_redirectProcessLog)
            {
                try
                {
                    m_processLogger = new ProcessLogger();
                    m_processLogger.OpenWriter(filePath, true);
                    m_processLogger.WriteContentInfo();
                    m_processLogger.WriteProgramInfo();
                    m_processLoggerFile = filePath;
                    return m_processLogger;
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Write a line in the process logger
        /// </summary>
        protected void WriteProcessLine(string header = null)
        {
            if (!m_redirectProcessLog && m_processLogger != null)
            {
                try
                {
                    m_processLogger.WriteLine(header);
                    m_processLogger.WriteNewLine();
                }
                catch
                {
                }
            }
            else
            {
                WriteErrorLine(header);
            }
        }

        /// <summary>
        /// Write a pure text in the process logger
        /// </summary>
        protected void WriteProcessText(string text = null, bool flush = true)
        {
            if (!m_redirectProcessLog && m_processLogger != null)
            {
                try
                {
                    m_processLogger.WriteText(text);
                    m_processLogger.WriteNewLine();
                    if (flush)
                    {
                        m_processLogger.Flush();
                    }
                }
                catch
                {
                }
            }
            else
            {
                WriteErrorLine(text);
            }
        }
        #endregion 

        /// <summary>
        /// Close the file opened to store the process logging information
        /// </summary>
        protected void CloseProcessLogger()
        {
            if (!m_redirectProcessLog)
            {
                try
                {
                    m_processLogger?.Dispose();
                }
                catch
                {
                }
                m_processLogger = null;
            }
        }

        /// <summary>
        /// Database with custom settings to save user defined objects
        /// </summary>
        public SystemDatabase SystemDatabase
        {
            get { return m_systemDatabase; }
            set { m_systemDatabase = value; }
        }

        /// <summary>
        /// The UserDatabase  connection
        /// </summary>
        public UserDatabase UserDatabase
        {
            get { return m_userDatabase; }
            set { m_userDatabase = value; }
        }

        /// <summary>
        /// The MetaDatabase connection
        /// </summary>
        public MetaDatabase MetaDatabase
        {
            get { return m_metaDatabase; }
            set { m_metaDatabase = value; }
        }

        /// <summary>
        /// The CatalogDatabase  connection
        /// </summary>
        public CatalogDatabase CatalogDatabase
        {
            get { return m_catalogDatabase; }
            set { m_catalogDatabase = value; }
        }

        /// <summary>
        /// The Workstation where the media are save
        /// In fact null mean the local computer
        /// </summary>
        public Guid? WorkstationID
        {
            get { return m_workstationID; }
            set { m_workstationID = value; }
        }

        /// <summary>
        /// The ProjectOwner
        /// </summary>
        public string ProjectOwner
        {
            get { return m_projectOwner; }
            set { m_projectOwner = value; }
        }

        /// <summary>
        /// Delegate used to display the progress
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public Core_ShowProgress ShowProgress
        {
            get { return m_showProgress; }
            set { m_showProgress = value; }
        }

        /// <summary>
        /// Set of files protocols used when generating the media set
        /// </summary>
        public string ProtocolRoot
        {
            get { return m_protocolRoot; }
            set { m_protocolRoot = value; }
        }

        #region Protected Fields

        /// <summary>
        /// A sign of error
        /// </summary>
        protected bool m_errorHappens;

        /// <summary>
        /// When set to True all involved files are copied
        /// </summary>
        protected bool m_fullCopyMode;

        /// <summary>
        /// Time started
        /// </summary>
        protected DateTime m_startTime;

        /// <summary>
        /// Time finished
        /// </summary>
        protected DateTime m_endTime;

        /// <summary>
        /// In Simulation mode there is no writing in the data base 
        /// </summary>
        protected bool m_simulationMode;

        /// <summary>
        /// Defines if duplicates of media (referenced by different data objects) are logged as errors
        /// </summary>
        protected bool m_logDuplicates;

        /// <summary>
        /// Object to log errors
        /// </summary>
        protected ErrorLogger m_errorLogger;

        /// <summary>
        /// Log errors
        /// </summary>
        string m_errorLoggerFile;

        /// <summary>
        /// Object to log the process
        /// </summary>
        protected ProcessLogger m_processLogger;

        /// <summary>
        /// Log process
        /// </summary>
        string m_processLoggerFile;

        /// <summary>
        /// Redirect the process log to the error log at database backup
        /// </summary>
        bool m_redirectProcessLog;

        /// <summary>
        /// Custom SystemDatabase
        /// </summary>
        protected SystemDatabase m_systemDatabase;

        /// <summary>
        /// The UserDatabase receiving the data for the media distribution
        /// </summary>
        protected UserDatabase m_userDatabase;

        /// <summary>
        /// The MetaDatabase receiving the data for the media distribution
        /// </summary>
        protected MetaDatabase m_metaDatabase;

        /// <summary>
        /// The CatalogDatabase of the relational catalog
        /// </summary>
        protected CatalogDatabase m_catalogDatabase;

        /// <summary>
        /// The Workstation where the media are save
        /// In fact null mean the local computer
        /// </summary>
        protected Guid? m_workstationID;

        /// <summary>
        /// The Owner of the processed project
        /// </summary>
        protected string m_projectOwner;

        /// <summary>
        /// Delegate used to display the progress
        /// </summary>
        protected Core_ShowProgress m_showProgress;

        /// <summary>
        /// Root of protocol for each media
        /// </summary>
        protected string m_protocolRoot;

        #endregion
    }
}
