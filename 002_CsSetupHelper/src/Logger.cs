using System.Runtime.CompilerServices;

namespace Talrelor.Deployment.SetupHelper
{
    using System;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// Holds three process-wide log writers as static fields. Every file write method catches and
    /// discards its own exceptions, so a log that failed to open just drops lines. Only
    /// EventLogWriteEntry lets errors reach the caller.
    /// </summary>
    internal class Logger : IDisposable
    {
        // Streams the writes to the session log
        private static FileStream sessionLog;
        private static TextWriter sessionTw;

        // Streams the writes to the ICS log
        private static FileStream icsLog;
        private static TextWriter icsTw;

        private static FileStream errorLog;
        private static TextWriter errorTw;

        /// <summary>
        /// Gets or sets the ValidationMode.
        /// </summary>
        public static bool ValidationMode { get; set; }

        /// <summary>
        /// Opens the session log, the ICS log and the
        /// error log for appending.
        /// </summary>
        public static void OpenLogFile()
        {
            string TempPath = System.Environment.GetEnvironmentVariable("TEMP");
            string WinDir = System.Environment.GetEnvironmentVariable("WinDir");

            // Both variables must be set, or no log is opened and every later write is discarded
            // by its catch.
            if ((TempPath != null) && (WinDir != null))
            {
                string sessionLogFile = System.IO.Path.Combine(TempPath, Constants.FileIcopLog);
                string icsLogFile = System.IO.Path.Combine(WinDir, Constants.FileIcsLog);
                string logErrorFile = System.IO.Path.Combine(System.IO.Path.Combine(System.Environment.GetEnvironmentVariable("WinDir"), "Temp"), Constants.FileIcsErrorLog);

                // FileMode.Append permits only FileAccess.Write; it creates a missing file and
                // positions at its end. The three opens run in order inside one try, so if one
                // fails, the ones after it stay null and the ones before it stay open.
                try
                {
                    // Create a Log for this session
                    sessionLog = new FileStream(sessionLogFile, FileMode.Append, FileAccess.Write);
                    sessionTw = new StreamWriter(sessionLog);

                    // Append to an existing ICS Log if any
                    icsLog = new FileStream(icsLogFile, FileMode.Append, FileAccess.Write);
                    icsTw = new StreamWriter(icsLog);

                    // Create or connect to an InstrumentCompanion Error log.
                    errorLog = new FileStream(logErrorFile, FileMode.Append, FileAccess.Write);
                    errorTw = new StreamWriter(errorLog);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Writes the message as it is to the session
        /// and ICS logs.
        /// </summary>
        /// <param name="msg">The message.</param>
        public static void WriteToLog(string msg)
        {
            try
            {
                // The session log is written before the ICS log. An exception from either writer,
                // null or closed, stops the rest and is discarded.
                sessionTw.WriteLine(msg);
                sessionTw.Flush();
                icsTw.WriteLine(msg);
                icsTw.Flush();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes the message to the session and ICS logs,
        /// adding the prefix before it when requested.
        /// FormatMessage is writing millis as well.
        /// </summary>
        /// <param name="msg">The msg.</param>
        /// <param name="format">if set to <c>true</c> [format].</param>
        public static void WriteToLog(string msg, bool format)
        {
            try
            {
                if (format)
                {
                    msg = FormatMessage(msg);
                }

                sessionTw.WriteLine(msg);
                sessionTw.Flush();
                icsTw.WriteLine(msg);
                icsTw.Flush();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes to log.
        /// </summary>
        /// <param name="msg">The msg.</param>
        /// <param name="format">if set to <c>true</c> [format].</param>
        /// <param name="heading">if set to <c>true</c> [heading].</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void WriteToLog(string msg, bool format, bool heading)
        {
            // Synchronized on a static method locks on the Logger type. This overload and the
            // error-log writers marked the same way cannot interleave with each other, but the
            // other two WriteToLog overloads take no lock.
            try
            {
                if (format)
                {
                    msg = FormatMessage(msg);
                }

                // Formatting runs first, so the heading pattern in Constants.StrAst wraps the
                // stamped text, not the reverse.
                if (heading)
                {
                    msg = string.Format(Constants.StrAst, msg);
                }

                sessionTw.WriteLine(msg);
                sessionTw.Flush();
                icsTw.WriteLine(msg);
                icsTw.Flush();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Closes the session, ICS and error logs.
        /// </summary>
        public static void CloseLogFile()
        {
            try
            {
                // Each writer is closed before its stream. The first exception, such as a writer
                // left null by a failed open, ends the sequence and is discarded.
                sessionTw.Close();
                sessionLog.Close();
                icsTw.Close();
                icsLog.Close();
                errorTw.Close();
                errorLog.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Adds the mode prefix and a time stamp with
        /// milliseconds before the message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>A String [MessagePrefix: msg].</returns>
        public static string FormatMessage(string message)
        {
            string myDateTimeFormat = "hh:mm:ss:fff tt";
            System.DateTime dt1 = System.DateTime.Now;
            // Produces for example "CMP-C [02:05:09:123 PM]: text". Both variants use the same
            // dt1, so switching to CMP-V does not change the stamp.
            string formattedMessage = string.Format("CMP-C [{0}]: {1}", dt1.ToString(myDateTimeFormat), message);
            if (ValidationMode)
            {
                formattedMessage = string.Format("CMP-V [{0}]: {1}", dt1.ToString(myDateTimeFormat), message);
            }

            return formattedMessage;
        }

        /// <summary>
        /// This method writes to the EmpowerLog and appends to the
        /// already existing file. Logic is different from the rest
        /// of the logging routines. Specific for Empower.
        /// </summary>
        /// <param name="msg">The msg.</param>
        /// <param name="format">if set to <c>true</c> [format].</param>
        public static void WriteToEmpowerLog(string msg, bool format)
        {
            // Returns before touching the disk, so callers may call this unconditionally.
            if (Utilities.IsEmpower == false)
            {
                return;
            }

            // This is the file used by Empower
            string destLogPartial = Constants.FileEmpowerLog;
            string destLogFile = System.Environment.GetEnvironmentVariable("WinDir");
            
            try
            {
                if (destLogFile != null)
                {
                    // Opened, written and closed on every call rather than kept open like the
                    // other logs. On .NET Framework, Encoding.Default is the system ANSI code
                    // page, not UTF-8.
                    using (FileStream fileStream = new FileStream(System.IO.Path.Combine(destLogFile, destLogPartial), FileMode.Append, FileAccess.Write))
                    {
                        StreamWriter streamWriter = new StreamWriter(fileStream, System.Text.Encoding.Default);
                        string message = msg;
                        if (format)
                        {
                            message = FormatMessage(msg);
                        }

                        streamWriter.WriteLine(message);
                        streamWriter.Flush();
                        streamWriter.Close();
                        fileStream.Close();
                    }
                }
            }
            catch (Exception)
            {
                // Do nothing because this file might not be available on
                // all users desktops.
            }
        }

        /// <summary>
        /// Write to the Windows event log.
        /// </summary>
        /// <param name="msg">Message string.</param>
        /// <param name="level">Severity level of event.</param>
        /// <param name="eventID">Event ID.</param>
        public static void EventLogWriteEntry(string msg, EventLogEntryType level, int eventID)
        {
            // Construct our event information.
            string eventSource = "Talrelor ICS Companion";
            // SourceExists and CreateEventSource need rights to read or register event sources.
            // Nothing is caught here, so a missing right throws to the caller.
            string eventLogName = "Application";
            string eventMessage = msg;

            // Create an event log source for our events in the Windows Event Log.
            if (!EventLog.SourceExists(eventSource))
            {
                EventLog.CreateEventSource(eventSource, eventLogName);
            }

            // Write the message to the event log.
            EventLog.WriteEntry(eventSource, eventMessage, level, eventID);
        }

        /// <summary>
        /// Method dedicated for specific error logging scenarios
        /// to 'Instrument Configuration Companion.log'.
        /// </summary>
        /// <param name="msg">The msg.</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void WriteToErrorLog(string msg)
        {
            try
            {
                // Date plus 12-hour time without milliseconds, which differs from the stamp
                // FormatMessage writes to the other logs.
                string myDateTimeFormat = "MM/dd/yy, hh:mm:ss tt";
                System.DateTime dt1 = System.DateTime.Now;
                string timeStampedAugmentedMessage = string.Format("CMP-C [{0}]: {1}", dt1.ToString(myDateTimeFormat), msg);
                if (ValidationMode)
                {
                    timeStampedAugmentedMessage = string.Format("CMP-V [{0}]: {1}", dt1.ToString(myDateTimeFormat), msg);
                }

                // Writes only to the error log. If OpenWriteCloseErrorLog has closed errorTw and
                // it has not been reopened, this throws and the line is dropped.
                errorTw.WriteLine(timeStampedAugmentedMessage);
                errorTw.Flush();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes to error log.
        /// </summary>
        /// <param name="msg">The msg.</param>
        /// <param name="timeStamp">if set to <c>true</c> [time stamp].</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void WriteToErrorLog(string msg, bool timeStamp)
        {
            try
            {
                string timeStampedAugmentedMessage = string.Empty;
                if (timeStamp)
                {
                    string myDateTimeFormat = "MM/dd/yy, hh:mm:ss tt";
                    System.DateTime dt1 = System.DateTime.Now;
                    timeStampedAugmentedMessage = string.Format("CMP-C [{0}]: {1}", dt1.ToString(myDateTimeFormat), msg);
                    if (ValidationMode)
                    {
                        timeStampedAugmentedMessage = string.Format("CMP-V [{0}]: {1}", dt1.ToString(myDateTimeFormat), msg);
                    }
                }
                else
                {
                    // Without a time stamp there is no CMP prefix either. A null message becomes
                    // an empty line.
                    timeStampedAugmentedMessage = string.Format("{0}", msg);
                }

                errorTw.WriteLine(timeStampedAugmentedMessage);
                errorTw.Flush();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Dedicated for scenarios of when the errorTw is really closed early
        /// and where one has to re-open the log to be able to write to the file,
        /// and then close it.
        /// </summary>
        /// <param name="msg">The msg.</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void OpenWriteCloseErrorLog(string msg)
        {
            // Replaces the static errorLog and errorTw with fresh ones and closes them after one
            // line. Later WriteToErrorLog calls have no open writer until OpenLogFile runs again.
            try
            {
                string winDir = System.Environment.GetEnvironmentVariable("WinDir");
                if (string.IsNullOrEmpty(winDir) == false)
                {
                    string logErrorFile = System.IO.Path.Combine(System.IO.Path.Combine(winDir, "Temp"), Constants.FileIcsErrorLog);
                    try
                    {
                        // Create/Open or connect to an InstrumentCompanion Error log.
                        errorLog = new FileStream(logErrorFile, FileMode.Append, FileAccess.Write);
                        errorTw = new StreamWriter(errorLog);
                    }
                    catch (Exception)
                    {
                    }

                    // Write message and close file
                    try
                    {
                        string timeStampedAugmentedMessage = string.Empty;
                        string myDateTimeFormat = "MM/dd/yy, hh:mm:ss tt";
                        System.DateTime dt1 = System.DateTime.Now;
                        timeStampedAugmentedMessage = string.Format("CMP-C [{0}]: {1}", dt1.ToString(myDateTimeFormat), msg);
                        if (ValidationMode)
                        {
                            timeStampedAugmentedMessage = string.Format("CMP-V [{0}]: {1}", dt1.ToString(myDateTimeFormat), msg);
                        }

                        errorTw.WriteLine(timeStampedAugmentedMessage);
                        errorTw.Flush();
                        errorTw.Close();
                        errorLog.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Method designed to facilitate the centralized
        /// and simplified call to the logic where we write
        /// to the ICS, ICSCompanion and Empower (if available)
        /// logs.
        /// </summary>
        /// <param name="msg">The message.</param>
        public static void WriteToAllLogs(string msg)
        {
            // Always uses the CMP prefix with the millisecond stamp for these logs.
            WriteToLog(msg, true);
            if (Utilities.IsEmpower)
            {
                WriteToEmpowerLog(msg, true);
            }
        }

        /// <summary>
        /// Method designed to facilitate the centralized
        /// and simplified call to the logic where we write
        /// to the ICS, ICSCompanion, error and Empower (if available)
        /// logs.
        /// </summary>
        /// <param name="msg">The message.</param>
        public static void WriteToAllLogsEx(string msg)
        {
            // The error log gets its own stamp format, with the date and no milliseconds,
            // independent of FormatMessage.
            WriteToLog(msg, true);
            if (Utilities.IsEmpower)
            {
                WriteToEmpowerLog(msg, true);
            }

            WriteToErrorLog(msg);
        }

        /// <summary>
        /// Writes to all logs ex.
        /// </summary>
        /// <param name="msg">The msg.</param>
        /// <param name="format">if set to <c>true</c> [format].</param>
        public static void WriteToAllLogsEx(string msg, bool format)
        {
            // format is passed to all three logs; for the error log, false means the raw message
            // with no prefix.
            WriteToLog(msg, format);
            if (Utilities.IsEmpower)
            {
                WriteToEmpowerLog(msg, format);
            }

            WriteToErrorLog(msg, format);
        }

        /// <summary>
        /// IDisposable interface.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// This method suppresses the finalization of the current
        /// object. This is part of the Dispose pattern.
        /// </summary>
        /// <param name="disposing">
        /// If true, release only managed resources. If false, release
        /// unmanaged resources only.
        /// </param>
        private void Dispose(bool disposing)
        {
            // Logger has no instance state, so this closes none of the static logs; CloseLogFile
            // does that.
            if (disposing)
            {
                // User cleaning up.
                GC.SuppressFinalize(this);
            }
        }
    }
}
