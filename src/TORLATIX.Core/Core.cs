using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;

namespace TORLATIX.Core
{
    /// <summary>
    /// Shows progress text in the calling program; option 0 is a message, 1 a number, 2 a size.
    /// </summary>
    public delegate void Core_ShowProgress(object sender, string text, Color foreColor, FontStyle style, int option);

    /// <summary>
    /// Lets the calling program do a named piece of work for a library and answer with its result.
    /// </summary>
    public delegate object Core_OnDispatcher(object sender, string type, int option, object[] args);

    public static class Core
    {
        /// <summary>
        /// Lets the user interface handle its pending messages during a long operation.
        /// </summary>
        public static void DoEvents()
        {
            System.Windows.Forms.Application.DoEvents();
        }
    }

    public static class Translation
    {
        /// <summary>
        /// No translation tables ship, so the default text is given with its arguments filled in.
        /// </summary>
        public static string Msg(string className, string key, string defaultText, params object[] args)
        {
            return args == null || args.Length == 0 ? defaultText : string.Format(defaultText, args);
        }
    }

    public static class Logging
    {
        public static void FunctionEntry(string className, string functionName)
        {
            Trace.WriteLine("Enter " + className + "." + functionName);
        }

        public static void FunctionExit(string className, string functionName)
        {
            Trace.WriteLine("Exit " + className + "." + functionName);
        }
    }

    public enum ExceptionSeverity
    {
        Undefined = 0,
        Warning = 1,
    }

    public class TORLATIXGeneralException : Exception
    {
        public TORLATIXGeneralException(string source, string function, int number, string message, Exception inner)
            : base(message, inner)
        {
            Source = source + "." + function;
            HResult = number;
        }

        public object[] TextParams { get; set; }

        public int Severity { get; set; }
    }

    public static class ExceptionHandling
    {
        public static TORLATIXGeneralException CreateException(string className, string functionName, int number, string message, Exception inner)
        {
            return new TORLATIXGeneralException(className, functionName, number, message, inner);
        }
    }

    public static class Extensions
    {
        public static bool ToBool(this string text)
        {
            return bool.TryParse(text, out bool value) ? value : text?.Trim() == "1";
        }

        public static int ToInt(this string text, int defaultValue)
        {
            return int.TryParse(text, out int value) ? value : defaultValue;
        }

        public static long ToLong(this string text, long defaultValue)
        {
            return long.TryParse(text, out long value) ? value : defaultValue;
        }

        /// <summary>
        /// Appends the text after the separator; an empty text adds nothing, and an empty start
        /// gives the text without the separator.
        /// </summary>
        public static string AddWithoutNull(this string start, string separator, string text)
        {
            if (string.IsNullOrEmpty(text))
                return start;
            return string.IsNullOrEmpty(start) ? text : start + separator + text;
        }

        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> key)
        {
            var seen = new HashSet<TKey>();
            foreach (T item in source)
            {
                if (seen.Add(key(item)))
                    yield return item;
            }
        }
    }
}
