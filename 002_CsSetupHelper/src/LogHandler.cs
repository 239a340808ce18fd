namespace Talrelor.Deployment.SetupHelper
{
    using System;
    using System.IO;

    /// <summary>
    /// Writes one line per call to ICSCompanion.log under %WinDir%\Temp. The file is opened and
    /// closed on every call, so no handle is held between calls. Nothing is caught, so a missing
    /// WinDir or a locked file throws to the caller.
    /// </summary>
    internal class LogHandler
    {
        /// <summary>
        /// string const for ICS Companion
        /// </summary>
        const string FILE_ICS_COMPANION_LOG = "ICSCompanion.log";

        /// <summary>
        /// Writes to the ICSCompanionLog
        /// appends new message, leaves tail.
        /// </summary>
        /// <param name="message">The message.</param>
        public static void Log(string message)
        {
            FileStream log = new FileStream(System.IO.Path.Combine(
                    System.IO.Path.Combine(System.Environment.GetEnvironmentVariable("WinDir"), "Temp"),
                    FILE_ICS_COMPANION_LOG),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite);
            StreamWriter sw = new StreamWriter(log);
            // OpenOrCreate starts at offset 0, so without this seek each line would overwrite the
            // start of the file instead of appending.
            sw.BaseStream.Seek(0, SeekOrigin.End);
            sw.WriteLine(message);
            // Closing the FileStream does not flush the StreamWriter's buffer, so the flush must
            // come first or the line is lost.
            sw.Flush();
            log.Close();
        }

        /// <summary>
        /// Writes to the ICSCompanionLog
        /// appends new message, leaves tail.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="timeStamp">if set to <c>true</c> [time stamp].</param>
        public static void Log(string message, bool timeStamp)
        {
            string myDateTimeFormat = "MM/dd/yyyy hh:mm:ss tt";
            string logFile = System.IO.Path.Combine(
                System.IO.Path.Combine(System.Environment.GetEnvironmentVariable("WinDir"), "Temp"),
                FILE_ICS_COMPANION_LOG);
            string msg = message;

            FileStream log = new FileStream(logFile, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            StreamWriter sw = new StreamWriter(log);
            sw.BaseStream.Seek(0, SeekOrigin.End);

            if (timeStamp)
            {
                System.DateTime dt1 = System.DateTime.Now;
                // 12-hour clock with AM/PM. "/" and ":" are replaced by the current culture's
                // separators.
                msg = msg.Insert(0, dt1.ToString(myDateTimeFormat) + ": ");
            }

            sw.WriteLine(msg);
            sw.Flush();
            log.Close();
        }
    }
}
