/*
 * Sends log lines to Android logcat under one shared tag, adding the caller's file and line to
 * each message. The file and line come from the C# caller-info attributes. A debug-only variant
 * writes to the console instead of logcat.
 */
using Android.Util;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace LanlaNia.MobileApp.Droid
{
    internal class DebugLog : IDebugLog
    {
        /// <summary>
        /// Shared by every caller. Each Init call replaces it.
        /// </summary>
        public static string Tag = "";

        /// <summary>
        /// Sets the tag and hands back an instance. That instance's interface methods forward to
        /// the static methods.
        /// </summary>
        public static IDebugLog Init(string tag)
        {
            Tag = tag;
            return new DebugLog();
        }

        private DebugLog()
        {
        }

        /// <summary>
        /// Logged at error level, with the full exception text. The file:line prefix is added only
        /// when GetFileLine returns a value.
        /// </summary>
        public static void Log(System.Exception e, [CallerFilePath] string fileName = null, [CallerLineNumber] int lineNumber = 0)
        {
            var stackAndMessage = e.ToString();

            var s = Utilities.GetFileLine(fileName, lineNumber);
            if (s != null)
            {
                stackAndMessage = s + ": " + e.ToString();
            }
            global::Android.Util.Log.Error(Tag, stackAndMessage);
        }

        public static void Log(string text, [CallerFilePath] string fileName = null, [CallerLineNumber] int lineNumber = 0)
        {
            var s = Utilities.GetFileLine(fileName, lineNumber);
            if (s != null)
            {
                text = s + ": " + text;
            }
            global::Android.Util.Log.Info(Tag, text);
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this method, and the evaluation of their
        /// arguments, are removed unless DEBUG is defined.
        /// </summary>
        [Conditional("DEBUG")]
        public static void DLog(string text, [CallerFilePath] string fileName = null, [CallerLineNumber] int lineNumber = 0)
        {
            var s = Utilities.GetFileLine(fileName, lineNumber);
            if (s != null)
            {
                text = s + ": " + text;
            }
            System.Console.WriteLine(text);
        }

        /// <summary>
        /// Callers of the interface pass file and line themselves, so the caller-info defaults are
        /// not used here.
        /// </summary>
        void IDebugLog.Log(string text, string fileName, int lineNumber) =>
            Log(text, fileName, lineNumber);

        void IDebugLog.Log(System.Exception e, string fileName, int lineNumber) =>
            Log(e, fileName, lineNumber);
    }
}
