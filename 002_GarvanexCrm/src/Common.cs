using System;
using Microsoft.Xrm.Sdk.Metadata;
using Garvanex.Crm.Configuration;
using Garvanex.Logging;
using Garvanex.Logging.Entries;
using Garvanex.Crm.WebMetadataService;
using System.Web.Services.Protocols;

namespace Garvanex.Crm
{
    public class Common
    {
        #region -- Tracing -------------------------------------------------------------------------
        /// <summary>
        /// Logs the exception.
        /// </summary>
        /// <param name="ex">The ex.</param>
        public static void LogException(Exception ex)
        {
            // Exceptions are always written, whatever the logging mode.
            AppSettings settings = AppSettings.GetInstance();
            Entry entry = new Entry(settings.Context, ex);
            settings.Log.Write(entry);
        }

        /// <summary>
        /// Logs the trace.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <param name="args">The args.</param>
        public static void LogTrace(string format, params object[] args)
        {
            // The message is formatted here, so a literal brace in format must be doubled.
            LogTrace(string.Format(format, args));
        }

        /// <summary>
        /// Logs the trace.
        /// </summary>
        /// <param name="message">The message.</param>
        public static void LogTrace(string message)
        {
            // LogEntry passes over this class's own frames, so the entry is named after the
            // original caller.
            LogEntry(message, Entry.EntryType.Trace);
        }

        /// <summary>
        /// Logs an entry named after the calling method.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="entryType">The entry type.</param>
        /// <param name="ex">The exception, if any.</param>
        public static void LogEntry(string message, Entry.EntryType entryType, Exception ex = null)
        {
            // The first frame outside this class is the caller, also when the call came through
            // the LogTrace overloads. Inlining can still change which method gets named.
            int frame = 1;
            System.Reflection.MethodBase method = new System.Diagnostics.StackFrame(frame).GetMethod();
            while (method.DeclaringType == typeof(Common)) method = new System.Diagnostics.StackFrame(++frame).GetMethod();
            string method_name = string.Format("{0}.{1}", method.DeclaringType.Name, method.Name);
            AppSettings settings = AppSettings.GetInstance();
            Entry entry = new Entry(settings.Context, method_name, message);
            if (ex != null) entry.Ex = ex;
            entry.Type = entryType;
            // Trace entries are dropped unless the logging mode is Verbose. Exceptions are always
            // written.
            if (settings.LoggingMode == Mode.Verbose || entryType == Entry.EntryType.Exception)
                settings.Log.Write(entry);
        }
        #endregion
    }
}
