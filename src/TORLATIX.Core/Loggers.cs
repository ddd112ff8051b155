/*
 * Writes plain-text log files through one TextWriter held by the shared base. OpenWriter must come
 * first, since every Write method uses the writer without a null check; Close or Dispose releases
 * it and may be called again. The header helpers write label lines padded so that their equals
 * signs line up. The error and process loggers differ only in the kind word of their file names
 * and in their Content text.
 */
using System;
using System.IO;
using System.Reflection;
using TORLATIX.ValvaRia.Business;

namespace TORLATIX.Core
{
    /// <summary>
    /// A text log file: the shared base of the error and process loggers.
    /// </summary>
    public abstract class BaseReaderWriter : IDisposable
    {
        /// <summary>
        /// Null before OpenWriter and after Close; Flush and Close allow that, but the Write
        /// methods do not.
        /// </summary>
        private TextWriter m_writer;

        public string WriterFilePath { get; private set; }

        /// <summary>
        /// The indent text for a level: two spaces a level.
        /// </summary>
        public static string Ident(int level)
        {
            // Negative levels count as 0: Ident(3) gives six spaces and Ident(-2) an empty text.
            return new string(' ', 2 * Math.Max(level, 0));
        }

        protected static string CreateFileName(string name, string process, string kind)
        {
            // For name Set1, process Copy and kind Error this gives Set1.Copy.Error.log.
            return name + "." + process + "." + kind + ".log";
        }

        protected abstract string Content { get; }

        public void OpenWriter(string filePath, bool append)
        {
            // Closing first keeps a reopen from leaving the earlier file open; with append false
            // an existing file is overwritten.
            Close();
            string folder = Path.GetDirectoryName(filePath);
            // A bare file name has no folder part, so nothing is created and the file is written
            // in the current directory.
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            m_writer = new StreamWriter(filePath, append);
            WriterFilePath = filePath;
        }

        public void WriteContentInfo()
        {
            WriteTextLine("Content            = " + Content);
        }

        public void WriteProgramInfo()
        {
            // The entry assembly is null when the process was not started from managed code, so
            // the executing assembly's name is used instead.
            AssemblyName program = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName();
            WriteTextLine("Program            = " + program.Name + " " + program.Version);
            WriteTextLine("Written at         = " + DateTime.Now);
        }

        public void WriteProcessInfo(string name, string folder, string version, string method)
        {
            WriteTextLine("Process            = " + name);
            WriteTextLine("Process directory  = " + folder);
            WriteTextLine("Process version    = " + version);
            WriteTextLine("Process method     = " + method);
        }

        public void WriteSourceInfo(string server, string database, string user, string path, string type, string text)
        {
            WriteInfo("Source", server, database, user, path, type, text);
        }

        public void WriteDestinationInfo(string server, string database, string user, string path, string type, string text)
        {
            WriteInfo("Destination", server, database, user, path, type, text);
        }

        private void WriteInfo(string header, string server, string database, string user, string path, string type, string text)
        {
            WriteLine(header);
            string[] names = { "Server", "Database", "User", "Path", "Type" };
            string[] values = { server, database, user, path, type };
            for (int i = 0; i < names.Length; i++)
            {
                // A null value leaves out its whole line; padding to 19 characters puts the equals
                // sign under that of the fixed labels such as Content.
                if (values[i] != null)
                    WriteTextLine(names[i].PadRight(19) + "= " + values[i]);
            }
            // The closing text is written without a line ending, so it must bring its own.
            WriteText(text);
        }

        /// <summary>
        /// A separator line, with the header in it when one is given, ending the line.
        /// </summary>
        public void WriteLine(string header = null)
        {
            // For the header Source this gives "---- Source " and 68 dashes, 80 characters in all;
            // a header of 74 characters or more gets no trailing dashes.
            WriteTextLine(string.IsNullOrEmpty(header) ? new string('-', 80) : "---- " + header.TrimEnd('\n') + " " + new string('-', Math.Max(0, 74 - header.Length)));
        }

        public void WriteTextLine(string text)
        {
            WriteText(text);
            WriteNewLine();
        }

        public void WriteText(string text)
        {
            m_writer.Write(text);
        }

        public void WriteNewLine()
        {
            m_writer.WriteLine();
        }

        public void WriteError(Exception error)
        {
            WriteText("ERROR: " + error);
        }

        public void Flush()
        {
            m_writer?.Flush();
        }

        public void Close()
        {
            m_writer?.Close();
            m_writer = null;
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class ErrorLogger : BaseReaderWriter
    {
        public static string CreateFileName(string name, string process)
        {
            return CreateFileName(name, process, "Error");
        }

        protected override string Content => "Error log";

        /// <summary>
        /// Writes the object and its state when an error is given; true when it wrote.
        /// </summary>
        public bool WriteObjectState(BaseObjects obj, ObjectState state, Exception error)
        {
            if (error == null)
                return false;
            // A null object is written as <no object> and the state follows in brackets; the
            // exception text comes on the next line, ended by WriteNewLine.
            WriteTextLine((obj == null ? "<no object>" : obj.ToString()) + " [" + state + "]");
            WriteError(error);
            WriteNewLine();
            return true;
        }
    }

    public class ProcessLogger : BaseReaderWriter
    {
        public static string CreateFileName(string name, string process)
        {
            return CreateFileName(name, process, "Process");
        }

        protected override string Content => "Process log";
    }
}
