/*
 * Runs the Companion's system validation and writes what it finds to the logs. The pass opens the
 * log, checks assembly and component versions against the GAC, then checks firewall entries,
 * bitness flags, registry and folder permissions, COM registrations and setup registry values. It
 * ends with a per-driver check that each registered COM class can be created. Most checks are
 * Utilities members that look up the installed ICS folder on their own, so the pass depends on the
 * registry's HTMLDirectory value. The log must be opened first and closed last, because every step
 * writes to it.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

using Microsoft.Win32;

namespace Talrelor.Deployment.SetupHelper
{
    public class ValidateSystem
    {
        /// <summary>
        /// Most checks report problems only through the logs, and each runs even when an earlier
        /// one failed. Steps that catch their own errors continue after a failure.
        /// </summary>
        public static void ValidateInstallConfiguration()
        {
            DateTime dateTime = DateTime.Now;

            Logger.OpenLogFile();

            // Set before any check writes, so every message of the pass is logged under validation
            // mode.
            Logger.ValidationMode = true;

            // In DmMode the start and end banners are left out; the checks still run and log.
            if (!Program.DmMode)
            {
                Logger.WriteToAllLogsEx(string.Format(@"========  Companion Validation Started: {0} ========", dateTime.ToString("MM/dd/yy, hh:mm:ss tt")), false);
            }

            Utilities.InitializeResources();

            // Built once and shared by every version check below, for both the Acquity and the
            // console component lists.
            Hashtable talrelorComponentMap = GACUtilEx.GetTalrelorAssembliesFromGac();

            FileUtil.ValidateMachineConfig(Setup.PopulateAssemblyList());
                        
            FileUtil.ValidateConsoleComponentVersion(talrelorComponentMap, Constants.AcquityComponentsXml);
            FileUtil.ValidateInstrumentConfigVersion(talrelorComponentMap);
            FileUtil.ValidateComponentVersionEx(talrelorComponentMap);

            // ICSInstallDir falls back to Talrelor Instruments under Program Files when
            // HTMLDirectory is unset, so this path is never empty; the File.Exists test decides
            // whether the console checks run.
            string consoleClientExePath = Path.Combine(Utilities.ICSInstallDir, string.Format(@"Bin/{0}", Constants.TalrelorConsoleClientExe));
            
            // Validate the console components only when the console client is installed
            if (File.Exists(consoleClientExePath))
            {
                FileUtil.ValidateConsoleComponentVersion(talrelorComponentMap, Constants.ConsoleComponentsXml);
                FileUtil.ValidateInstrumentConfigVersionEx(talrelorComponentMap, Constants.ConsoleComponentsXml);
                FileUtil.ValidateComponentVersionEx(talrelorComponentMap, Constants.ConsoleComponentsXml);
            }

            // Each *Server.exe in the installed Bin must be ':Enabled:' in both the domain and the
            // standard exception lists; a program is logged once even when both lists lack it.
            Utilities.ValidateWindowsFirewall();

            if (Utilities.Is64BitOperatingSystem)
            {
                // Logs at most one message, at the first AnyCpu assembly found in Bin.
                Utilities.ValidateCorFlags();
            }

            string talrelorKey = @"SOFTWARE\Talrelor";

            RegistryUtilEx.ValidateRegistryPermission(Registry.LocalMachine, talrelorKey, WellKnownSidType.WorldSid);

            // Validate Temp directory permission.
            string tempDirPath = Path.Combine(Utilities.ICSInstallDir, "Temp");
            
            // The folder passes when one Allow rule for Users, or else for Everyone, holds all
            // FullControl bits. The || skips the second lookup once the first succeeds. Temp is
            // not checked for existence, so a missing folder fails the ACL read, counts as invalid
            // and is logged.
            bool isTempDirValid = Utilities.ValidateDirectoryPermission(
                tempDirPath,
                WellKnownSidType.BuiltinUsersSid,
                FileSystemRights.FullControl);

            isTempDirValid = isTempDirValid || Utilities.ValidateDirectoryPermission(
                tempDirPath,
                WellKnownSidType.WorldSid,
                FileSystemRights.FullControl);

            if (!isTempDirValid)
            {
                Logger.WriteToAllLogsEx(string.Format(Program.ResourceManager.GetString("ICI_Error_Directory_Permission"), tempDirPath));
            }

            // Validate HTML directory permission
            if (!Utilities.IsEmpower)
            {
                // HTML is checked only when the Empower registry key is absent.
                string htmlDirPath = Path.Combine(Utilities.ICSInstallDir, "HTML");

                bool isHtmlDirValid = Utilities.ValidateDirectoryPermission(
                    htmlDirPath,
                    WellKnownSidType.BuiltinUsersSid,
                    FileSystemRights.FullControl);

                isHtmlDirValid = isHtmlDirValid || Utilities.ValidateDirectoryPermission(
                    htmlDirPath,
                    WellKnownSidType.WorldSid,
                    FileSystemRights.FullControl);

                if (!isHtmlDirValid)
                {
                    Logger.WriteToAllLogsEx(string.Format(Program.ResourceManager.GetString("ICI_Error_Directory_Permission"), htmlDirPath));
                }
            }

            // Validate Plates directory permission
            string platesDirPath = Path.Combine(Utilities.ICSInstallDir, "Plates");
            
            // Unlike Temp, Plates is checked only when it exists, so a missing folder logs
            // nothing.
            if (Directory.Exists(platesDirPath))
            {
                bool isPlatesDirValid = Utilities.ValidateDirectoryPermission(
                    platesDirPath,
                    WellKnownSidType.BuiltinUsersSid,
                    FileSystemRights.FullControl);

                isPlatesDirValid = isPlatesDirValid || Utilities.ValidateDirectoryPermission(
                    platesDirPath,
                    WellKnownSidType.WorldSid,
                    FileSystemRights.FullControl);

                if (!isPlatesDirValid)
                {
                    Logger.WriteToAllLogsEx(string.Format(Program.ResourceManager.GetString("ICI_Error_Directory_Permission"), platesDirPath));
                }
            }

            string logsDirPath = Path.Combine(Utilities.ICSInstallDir, @"Connections INSIGHT/Bin");
            if (Directory.Exists(logsDirPath))
            {
                // Here only the Write bits are needed, not FullControl.
                bool isLogsDirValid = Utilities.ValidateDirectoryPermission(
                    logsDirPath,
                    WellKnownSidType.BuiltinUsersSid,
                    FileSystemRights.Write);

                isLogsDirValid = isLogsDirValid || Utilities.ValidateDirectoryPermission(
                    logsDirPath,
                    WellKnownSidType.WorldSid,
                    FileSystemRights.Write);

                if (!isLogsDirValid)
                {
                    string denyErrorMsg = string.Format(
                        Program.ResourceManager.GetString("ICI_Error_Directory_Permission"), logsDirPath);

                    Logger.WriteToAllLogsEx("Users or Everyone: " + denyErrorMsg);
                }
            }

            try
            {
                // A missing Talrelor.ScriptHelper key is reported only when the ICS folder exists
                // or MassLynx is installed. Errors from this block go to the console, not to the
                // logs.
                if (Registry.ClassesRoot.OpenSubKey("Talrelor.ScriptHelper", true) == null)
                {
                    if (Utilities.ICSFound() || Utilities.IsMassLynx())
                    {
                        Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Shared_Not_Registered"), "Talrelor.ScriptHelper"));
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            try
            {
                if (Registry.ClassesRoot.OpenSubKey(@"Interface\{11CB0046-D77D-4A82-B1AB-F2A19D7770C3}", true) == null)
                {
                    if (Utilities.IsAnyICSInstalled() || Utilities.IsMassLynx())
                    {
                        // When ICSInstalledDir is empty, for example with MassLynx only,
                        // Path.Combine yields paths relative to the working directory.
                        string instrIdlFile = Path.Combine(Utilities.ICSInstalledDir, "InstrIDL.dll");
                        string binInstrIdlFile = Path.Combine(Utilities.ICSInstalledDir, @"Bin/InstrIDL.dll");

                        // The missing interface key is reported only when an InstrIDL.dll actually
                        // exists in the ICS folder or its Bin.
                        if (File.Exists(instrIdlFile) || File.Exists(binInstrIdlFile))
                        {
                            Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Shared_Not_Registered"), @"Interface\{11CB0046-D77D-4A82-B1AB-F2A19D7770C3}"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            // validate setup registry keys
            Utilities.ValidateSetupRegistryKeys();
           
            // validate Talrelor Console.
            Setup.ValidateConsole();

            // validate files
            Utilities.ValidateFiles();

            // Entries map each Talrelor uninstall DisplayName that has installer comments to its
            // InstallLocation.
            if (Utilities.IsAnyICSInstalled())
            {
                LogHandler.Log("Start: Validate Registeration", true);
                

                foreach (System.Collections.Generic.KeyValuePair<object, object> entry in Utilities.GetInstalledDrivers())
                {
                    string driverType = entry.Key as string;
                    string driverLoc = entry.Value as string;

                    LogHandler.Log(string.Format("Start - Validating for: {0}", driverType), true);

                    // An unknown DisplayName comes back unchanged, so the registry lookups below
                    // then use it as the instrument key name.
                    string shortDriverType = Utilities.GetShortName(driverType);
                    
                    // Validate Driver Registration
                    string  proxyCLSID = Utilities.GetProxyCLSID(shortDriverType);
                    // Each of the three CLSID values is optional; an empty value skips that check
                    // and logs nothing.
                    if (!string.IsNullOrEmpty(proxyCLSID))
                    {
                        // The COM class is actually created and released, so success means it can
                        // be activated. On failure, the exception message is written to the error
                        // log together with the location.
                        if (Utilities.CanCreateInstance(driverLoc, proxyCLSID))
                        {
                            Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("RegisterServerSuccess"), driverLoc));
                        }
                        else
                        {
                            Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("RegisterServerFailure"), driverLoc));
                        }
                    }

                    // Validate Method Editor
                    string comActiveX = Utilities.GetEditorActiveX(shortDriverType);
                    if (!string.IsNullOrEmpty(comActiveX))
                    {
                        if (Utilities.CanCreateInstance(driverLoc, comActiveX))
                        {
                            Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("RegisterMethodEditorSuccess"), driverLoc));
                        }
                        else
                        {
                            Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("RegisterMethodEditorFailure"), driverLoc));
                        }
                    }

                    // validate Control Panel
                    string cpGuid = Utilities.GetControlPanelGuid(shortDriverType);
                    if (!string.IsNullOrEmpty(cpGuid))
                    {
                        // The value may hold several CLSIDs separated by ';' or ','. It passes
                        // only when each one can be created, so "{A};{B}" fails if B alone fails.
                        if (Utilities.CanCreateInstanceEx(driverLoc, cpGuid))
                        {
                            Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("RegisterControlPanelSuccess"), driverLoc));
                        }
                        else
                        {
                            Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("RegisterControlPanelFailure"), driverLoc));
                        }
                    }

                    LogHandler.Log(string.Format("End - Validating for: {0}", driverLoc), true);

                    // A blank line separates the results of one driver from the next.
                    Logger.WriteToAllLogsEx(string.Empty, false);
                }
                
                LogHandler.Log("End: Validate Registeration", true);
            }

            // Re-read so the end banner shows when the pass finished.
            dateTime = DateTime.Now;
            if (!Program.DmMode)
            {
                Logger.WriteToAllLogsEx(string.Format(@"========  Companion Validation Ended: {0}   ========", dateTime.ToString("MM/dd/yy, hh:mm:ss tt")), false);
                Logger.WriteToAllLogsEx(string.Empty, false);
            }
            Logger.CloseLogFile();
        }
    }
}
