namespace Talrelor.Deployment.SetupHelper
{
    using System;
    using System.IO;
    using System.Security.AccessControl;
    using System.Security.Principal;

    /// <summary>
    /// Utility class for all Oracle custom actions
    /// </summary>
    internal class OracleUtil
    {
        public const string GB_CMD_DEL = "cmd /c DEL /F /Q {0}";
        public const string GB_RUN_ONCE = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";

        /// <summary>
        /// Initializes a new instance of the <see cref="OracleUtil"/> class.
        /// </summary>
        public OracleUtil()
        {
        }

        /// <summary>
        /// Method to replace the variable placeholders in the given file
        /// with corresponding input values
        /// </summary>
        /// <param name="responseFile">where-in to replace placeholders with specified values</param>
        /// <param name="stageLocation">app stage value</param>
        /// <param name="oracleHome">app home value</param>
        /// <param name="oracleHomeName">app home name</param>
        public static void ConfigOUIResponseFile(string responseFile, string stageLocation, string oracleHome, string oracleHomeName)
        {
            try
            {
                responseFile = responseFile.Trim();
                // A missing response file is skipped silently.
                if (File.Exists(responseFile))
                {
                    // Ensure file is not read only
                    File.SetAttributes(responseFile, FileAttributes.Normal);

                    // Read the file into a string
                    var all = File.ReadAllText(responseFile);
                    // Replacements are ordinal and case-sensitive. A null value removes the
                    // placeholder. %ORACLE_HOME% does not match inside %ORACLE_HOME_NAME%, so the
                    // order is harmless.
                    all = all.Replace("%STAGE_LOCATION%", stageLocation);
                    all = all.Replace("%ORACLE_HOME%", oracleHome);
                    all = all.Replace("%ORACLE_HOME_NAME%", oracleHomeName);

                    // Write all the text back into the file
                    File.WriteAllText(responseFile, all);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Methods to launch Oracle setup
        /// </summary>
        /// <param name="mediaDir">location where installation.rsp is copied</param>
        /// <param name="responseFile">align with the .rsp file type because setup program requires it</param>
        /// <returns>always true</returns>
        public static bool LaunchOracleSetup(string mediaDir, string responseFile)
        {
            bool success = true;
            string setupArgs = "-silent -ignoreSysPrereqs -noWelcome -noconsole -waitForCompletion -responseFile " +
                    responseFile;

            if (Directory.Exists(mediaDir))
            {
                // Run the setup program from the media directory.
                ProcessUtil.LaunchOracleInstallerAndWait(Path.Combine(mediaDir, "Setup.exe"), setupArgs);
            }

            // The result does not reflect whether the directory existed or setup succeeded.
            return success;
        }

        /// <summary>
        /// run oracle cloning after oracle installation and patching
        /// </summary>
        /// <param name="oracleHome">application home value</param>
        /// <param name="oracleBase">application root value</param>
        /// <param name="oracleHomeName">application home name</param>
        /// <returns>true when setup is launched; otherwise false</returns>
        public static bool LaunchOracleSetupEx(string oracleHome, string oracleBase, string oracleHomeName)
        {
            bool success = true;
            string setupArgs = "-clone -noconsole -silent -nolink -force -nontw32FoldersActions -waitForCompletion oracle.aspnet_2:PRE_REQUISITE=true" +
            " ORACLE_HOME=" + oracleHome +
            " ORACLE_HOME_NAME=" + oracleHomeName +
            " ORACLE_BASE=" + oracleBase;

            if (Directory.Exists(oracleHome))
            {
                // locate the setup program in the Oracle home
                string setupPath = Path.Combine(oracleHome, "oui/bin/setup.exe");

                // run it when it exists
                if (File.Exists(setupPath))
                {
                    ProcessUtil.LaunchOracleInstallerAndWait(setupPath, setupArgs);
                }
                else
                {
                    // This is false when the home exists but has no oui/bin/setup.exe.
                    success = false;
                }
            }
            else
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Method to remove the Oracle Client
        /// </summary>
        /// <param name="oraHomePath">oracle home directory used for installation</param>
        /// <returns>always true</returns>
        public static bool RemoveOracle(string oraHomePath)
        {
            // Remove comps & dir.
            bool success = true;
            // The home path is passed inside braces, e.g. REMOVE_HOMES={C:\oracle\client}.
            string removeOraArgs = "-silent -noconsole -deinstall REMOVE_HOMES=" +
                        "{" + oraHomePath + "}";

            if (Directory.Exists(oraHomePath))
            {
                // run the deinstall of the Oracle home
                ProcessUtil.LaunchOracleInstallerAndWait(
                    Path.Combine(oraHomePath, "oui/bin/setup.exe"),
                    removeOraArgs,
                    true);
            }

            // This runs even when the home directory did not exist.
            RemoveOCI(oraHomePath);

            // find the tasks using Oracle's client and kill them, then remove dir.
            try
            {
                // The directory is checked again because the deinstall may already have removed
                // it.
                if (System.IO.Directory.Exists(oraHomePath))
                {
                    // construct the DOS command line to find tasks that may be contributing to "file in use" behavior
                    string cmd = @"CMD";
                    string strFileName = Path.Combine(Path.GetTempPath(), "ocimodules.txt");
                    // TASKLIST /M lists only processes that loaded OCI.DLL. /FO LIST puts each
                    // field on its own line, which the loop below relies on. The output is written
                    // to a temp file and read back.
                    string strArgs = string.Format(@"/C TASKLIST /FO LIST /M OCI.DLL > ""{0}""", strFileName);
                    ProcessUtil.CreateProcessAndWait(cmd, strArgs);

                    // read from file and locate Oracle related PIDs
                    string[] procInfo = File.ReadAllLines(strFileName);
                    foreach (var line in procInfo)
                    {
                        // if the line contains the word PID, split it apart - should be "PID:   nnnn"
                        if (line.ToUpper().Contains("PID"))
                        {
                            // A line like "PID:   1234" splits into "PID" and "   1234". Trim is
                            // needed because NumberStyles.None rejects spaces, signs and
                            // separators.
                            string[] pidParseResult = line.Split(':');

                            // we need the number, not the whole string
                            string pid = string.Empty;
                            if (pidParseResult.Length > 1)
                            {
                                pid = pidParseResult[1].Trim();
                            }

                            // sanity check
                            uint pidValue;
                            if (pid != string.Empty &&
                                uint.TryParse(pid, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out pidValue))
                            {
                                // we should now have a pid to terminate
                                cmd = @"CMD";
                                strArgs = string.Format("/C TASKKILL /F /PID {0}", pidValue);

                                ProcessUtil.CreateProcessAndWait(cmd, strArgs);
                            }
                        }
                    }

                    // delete the Oracle directory
                    Utilities.DeleteDirectory(oraHomePath);
                }
            }
            catch (Exception)
            {
            }

            // This is true even when the deinstall, task kills or directory delete failed, since
            // exceptions above are swallowed.
            return success;
        }

        /// <summary>
        /// To remove oci.dll but Schedule a move to TMP folder instead
        /// </summary>
        /// <param name="oracleHome">The Oracle Home path</param>
        public static void RemoveOCI(string oracleHome)
        {
            bool bMove = false;
            string ociFile = Path.Combine(oracleHome, "Bin/oci.dll");
            // This is outside the try. If TMP is unset, Path.Combine receives null and the
            // exception reaches the caller.
            string ociNewFile = Path.Combine(Environment.GetEnvironmentVariable("TMP"), "oci.dld");

            // Delete file if it exists already
            try
            {
                if (System.IO.File.Exists(ociNewFile))
                {
                    System.IO.File.Delete(ociNewFile);
                }

                if (System.IO.File.Exists(ociFile))
                {
                    string ociFileTemp = Path.Combine(oracleHome, "Bin/oci.dlv");

                    // The file is first renamed inside Bin to oci.dlv, then moved to TMP as
                    // oci.dld. If either step throws, the RunOnce entry below is written.
                    System.IO.File.Move(ociFile, ociFileTemp);
                    System.IO.File.Move(ociFileTemp, ociNewFile);
                }
            }
            catch (Exception)
            {
                // Any failure in this block sets the flag, including failing to delete an older
                // oci.dld in TMP.
                bMove = true;
            }

            if (bMove)
            {
                // set up a run once delete
                string gUniqueKeyName = "rmdirOIC";
                // The command targets the TMP copy, not the file under Bin. With TMP as C:\Temp it
                // reads: cmd /c DEL /F /Q "C:\Temp\oci.dld".
                string argString = string.Format(OracleUtil.GB_CMD_DEL, "\"" + ociNewFile + "\"");
                // Windows runs RunOnce values once at the next logon and then removes them. The
                // fixed value name means repeated calls overwrite one entry.
                RegistryUtilEx.RegSetValue(OracleUtil.GB_RUN_ONCE, gUniqueKeyName, argString);
            }
        }
    }
}
