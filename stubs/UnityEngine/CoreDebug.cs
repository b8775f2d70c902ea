// Stand-in for Unity's UnityEngine.Debug and LogType (UnityEngine.CoreModule): logs go to the console and to Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context object is dropped here, as in every overload that takes one; Unity's console
        /// uses it to highlight that object when the entry is selected.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }

        static readonly object gate = new object();
        static void Write(LogType type, object message)
        {
            string text = message is Exception e ? e.GetType().FullName + ": " + e.Message : message?.ToString() ?? "Null";
            string stack = message is Exception ex ? ex.StackTrace ?? "" : "";
            lock (gate)
            {
                if (type == LogType.Log) Console.Out.WriteLine(text);
                else Console.Error.WriteLine((type == LogType.Warning ? "Warning: " : type == LogType.Exception ? "Exception: " : "Error: ") + text + (stack.Length > 0 ? "\n" + stack : ""));
            }
            Application.RaiseLog(text, stack, type);
        }
    }
}
