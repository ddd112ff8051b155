/*
 * Builds this assembly's exceptions and holds the library instances its code shares. GenerateError
 * takes an error number, picks a translated message and severity for it, and wraps them in an
 * exception whose source is prefixed with the assembly name from AssemblyInfo. Both static library
 * fields are created once, when the class is first used, and shared by all callers.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using TORLATIX.Core;
using TORLATIX.ValvaRia.Database;

namespace TORLATIX.ValvaRia.MediaDistribution
{
    public static class ValvaRiaMediaDistribution
    {
        private const string CLASS_NAME = "TORLATIX.ValvaRia.MediaDistribution.ValvaRiaMediaDistribution";

        #region Errorhandling

        [ReadOnly(true)]
        public static string[] AssemblyInfo
        {
            get
            {
                // Order matters: index 0 is the assembly name, which GenerateError reads, then the
                // file location and the version string.
                return new string[]
                    {
                        (System.Reflection.Assembly.GetExecutingAssembly().GetName().Name),
                        (System.Reflection.Assembly.GetExecutingAssembly().Location),
                        (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString())
                    };
            }
        }

        internal static TORLATIXGeneralException GenerateError(string className, string functionName, int number, Exception inner = null, params object[] textParams)
        {
            string msg = "#UNSPECIFIED", assembly = AssemblyInfo[0];
            Logging.FunctionEntry(assembly + ".ValvaRiaMediaDistribution", "GenerateError");
            ExceptionSeverity severity = ExceptionSeverity.Undefined;

            // Only number 1 gets a translated message and Warning severity; any other number keeps
            // "#UNSPECIFIED" and Undefined severity.
            switch (number)
            {
                case 1: msg = Translation.Msg(CLASS_NAME, "ErrGeneralException", "General exception in assembly:method!"); severity = ExceptionSeverity.Warning; break;
            }
            // Introduce new exception class
            TORLATIXGeneralException excObj = ExceptionHandling.CreateException(assembly + "." + className, functionName, number, msg, inner);
            excObj.TextParams = textParams;
            excObj.Severity = (int)severity;
            Logging.FunctionExit(assembly + ".ValvaRiaMediaDistribution", "GenerateError");
            return excObj;
        }

        #endregion

        #region property

        internal static ValvaRiaDatabaseLib ValvaRiaDatabaseLib = new ValvaRiaDatabaseLib();
        internal static ValvaRiaMediaDistributionLib MediaDistributionLib = new ValvaRiaMediaDistributionLib();

        /// <summary>
        /// A static class has no instance, so this hides object.GetType and returns the class's
        /// type directly.
        /// </summary>
        public static new Type GetType()
        {
            return typeof(ValvaRiaMediaDistribution);
        }

        #endregion
    }
}
