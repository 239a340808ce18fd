using System;
using System.Diagnostics;
using System.Threading;

namespace Talrelor.Deployment.SetupHelper
{
    /// <summary>
    /// Starts programs for the custom actions; each method returns the program's
    /// exit code, or -1 when it could not start or did not end in time.
    /// </summary>
    internal class ProcessUtil
    {
        /// <summary>
        /// Runs a program and waits for it to end.
        /// </summary>
        /// <param name="file">The program.</param>
        /// <param name="args">Its arguments.</param>
        /// <returns>The exit code; -1 when it could not start.</returns>
        public static int CreateProcessAndWait(string file, string args)
        {
            // Waits with no time limit, so a program that never ends blocks the caller here.
            return CreateProcessAndWait(file, args, false);
        }

        /// <summary>
        /// Runs a program and waits for it to end.
        /// </summary>
        /// <param name="file">The program.</param>
        /// <param name="args">Its arguments.</param>
        /// <param name="noWindow">if set to <c>true</c> the program gets no window.</param>
        /// <returns>The exit code; -1 when it could not start.</returns>
        public static int CreateProcessAndWait(string file, string args, bool noWindow)
        {
            return Run(file, args, null, noWindow, Timeout.Infinite);
        }

        /// <summary>
        /// Runs a program in a working folder and waits for it a given time.
        /// </summary>
        /// <param name="file">The program.</param>
        /// <param name="args">Its arguments.</param>
        /// <param name="workingDir">The working folder.</param>
        /// <param name="waitMs">The milliseconds to wait for it.</param>
        /// <returns>The exit code; -1 when it could not start or did not end in time.</returns>
        public static int CreateProcessAndWait(string file, string args, string workingDir, int waitMs)
        {
            return Run(file, args, workingDir, false, waitMs);
        }

        /// <summary>
        /// Runs a program without a window, waiting for it when asked.
        /// </summary>
        /// <param name="file">The program.</param>
        /// <param name="args">Its arguments.</param>
        /// <param name="wait">if set to <c>true</c> waits for the program to end.</param>
        /// <returns>The exit code, 0 when not waited for; -1 when it could not start.</returns>
        public static int CreateProcessEx(string file, string args, bool wait)
        {
            // A wait of 0 makes Run return 0 right after the start. The caller then learns only
            // whether the program started, never how it ended.
            return Run(file, args, null, true, wait ? Timeout.Infinite : 0);
        }

        /// <summary>
        /// Runs the Oracle installer and waits for it to end.
        /// </summary>
        /// <param name="file">The installer.</param>
        /// <param name="args">Its arguments.</param>
        /// <returns>The exit code; -1 when it could not start.</returns>
        public static int LaunchOracleInstallerAndWait(string file, string args)
        {
            return LaunchOracleInstallerAndWait(file, args, false);
        }

        /// <summary>
        /// Runs the Oracle installer and waits for it to end.
        /// </summary>
        /// <param name="file">The installer.</param>
        /// <param name="args">Its arguments.</param>
        /// <param name="noWindow">if set to <c>true</c> the installer gets no window.</param>
        /// <returns>The exit code; -1 when it could not start.</returns>
        public static int LaunchOracleInstallerAndWait(string file, string args, bool noWindow)
        {
            // Behaves like CreateProcessAndWait; this installer gets no handling of its own.
            return CreateProcessAndWait(file, args, noWindow);
        }

        /// <summary>
        /// Starts the program and waits for it the given time (0: not at all).
        /// </summary>
        private static int Run(string file, string args, string workingDir, bool noWindow, int waitMs)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(file, args);
                // Without the shell, CreateNoWindow takes effect and file must name an executable,
                // not a document opened through its association.
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = noWindow;
                // A null or empty folder leaves the program in this process's current folder.
                if (!string.IsNullOrEmpty(workingDir))
                {
                    startInfo.WorkingDirectory = workingDir;
                }

                using (Process process = Process.Start(startInfo))
                {
                    // Disposing the Process only releases the handle; the program keeps running.
                    if (waitMs == 0)
                    {
                        return 0;
                    }

                    // On timeout the program is left running. -1 is returned, the same code as a
                    // failed start.
                    if (!process.WaitForExit(waitMs))
                    {
                        Logger.WriteToErrorLog(string.Format("{0} did not end within {1} ms", file, waitMs));
                        return -1;
                    }

                    // A program that itself exits with -1 looks the same as one that could not
                    // start.
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a missing file or a bad path, is logged and becomes -1.
                // Nothing reaches the caller.
                Logger.WriteToErrorLog(string.Format("{0} could not start: {1}", file, ex.Message));
                return -1;
            }
        }
    }
}
