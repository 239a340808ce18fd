/*
 * Runs the post-install configuration pass as one long static method, ExecuteSystemConfiguration,
 * made of a fixed sequence of steps that each log a Start/End pair. It opens the log file and a
 * checksum session on a single Setup instance first and closes both at the very end, so every step
 * in between writes through them. Two values read early gate most later steps: whether any ICS
 * product is installed, and the Talrelor assemblies found in the GAC. Many steps catch and log
 * their own exceptions so one failure does not stop the rest, but several are not wrapped.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.Diagnostics;
using Microsoft.Win32;

namespace Talrelor.Deployment.SetupHelper
{
    /// <summary>
    /// Helper class containing the routines performed on the system after installation.
    /// </summary>
    /// 
    public class ConfigureSystem
    {
        /// <summary>
        /// Performs actions on assemblies after initial installation is done
        /// </summary>
        public static void ExecuteSystemConfiguration(bool checksum)
        {
            /* Initialize resources */
            Utilities.InitializeResources();

            // Logging has to be opened before the first LogHandler.Log or Logger call below, and
            // it stays open until the last statement of the method.
            Logger.OpenLogFile();
            LogHandler.Log("========  Companion Started. ========", true);
            // This one Setup instance serves every firewall, component, registry and checksum step
            // below. OpenChecksum here pairs with CloseChecksum at the end, so all checksum calls
            // must stay between the two.
            Setup setup = new Setup();
            setup.OpenChecksum();

            // Read once and reused as the gate for most later steps. Installing or removing
            // products in later steps does not refresh it.
            bool isAnyICSInstalled = Utilities.IsAnyICSInstalled();

            // The GAC list is read before any registration step runs. It is later passed to
            // AddRemoveModulesConfig and UpdateConsoleComponentVersion.
            Hashtable gacList = GACUtilEx.GetTalrelorAssembliesFromGac();
            // Both machine configuration updates below are driven by the same assemblyList.
            Hashtable assemblyList =Setup.PopulateAssemblyList();

            LogHandler.Log("Start: Update ICS Runtime Policy", true);
            // Both machine configuration calls run unconditionally and unwrapped, so an exception
            // here ends the whole method before any later step.
            FileUtil.UpdateMachineConfigEx(assemblyList);
            FileUtil.UpdateMachineConfigDotNet40(assemblyList);
            LogHandler.Log("End: Update ICS Runtime Policy", true);

            LogHandler.Log("Start: Remove the Runtime Publisher Policy", true);
            // An exception from removing the publisher policy assemblies is logged, and the run
            // continues to the next step.
            try
            {
                GACUtilEx.RemovePolicyAssemblyFromCache();
            }
			catch (Exception exp)
            {
                Logger.WriteToErrorLog(exp.Message);
            }
            LogHandler.Log("End: Remove the Runtime Publisher Policy", true);

            try
            {
                LogHandler.Log("Start: Set DHCP Start Address", true);
                // The DHCP start address is set only when both the IsEmpower flag and IsMassLynx()
                // are false. Any exception from the checks or the call is logged and skips only
                // this step.
                if (!Utilities.IsEmpower && !Utilities.IsMassLynx())
                {
                    Utilities.SetDHCPStartAddress();
                }
                LogHandler.Log("End: Set DHCP Start Address", true);
            }
            catch (Exception exp)
            {
                Logger.WriteToErrorLog(exp.Message);
            }

            /* Open firewalls */
            if(isAnyICSInstalled)
            {
                LogHandler.Log("Start: Set Firewall", true);
                setup.ConfigWindowsFirewallException(true);
                LogHandler.Log("End: Set Firewall", true);
            }

            if (isAnyICSInstalled  || Utilities.IsMassLynx())
            {
                /* Update Acquity Component XML */
                LogHandler.Log("Start: Updated AcquityComponents.xml.", true);
                // The path mixes the install directory with forward slashes. For example, C:\X
                // becomes C:\X/Bin/AcquityComponents.xml, which Windows file APIs accept.
                string filename = string.Format("{0}/Bin/AcquityComponents.xml", Utilities.ICSInstallDir);
                setup.UpdateComponentVersionEx(filename);
                LogHandler.Log("End: Updated AcquityComponents.xml.", true);

                /* Update modules configuration */
                FileUtil.AddRemoveModulesConfig(gacList, true);
            }

            // This step runs regardless of which products are installed.
            LogHandler.Log("Start: Updated AcquityComponents.xml from HTML.", true);
            FileUtil.UpdateConsoleComponentHTML();
            LogHandler.Log("End: Updated AcquityComponents.xml from HTML.", true);

            // ConsoleComponents.xml is touched only if the console client executable exists under
            // Bin. The reference count is set before the version update.
            if (File.Exists(Path.Combine(Utilities.ICSInstallDir, 
                string.Format("Bin/{0}", Constants.TalrelorConsoleClientExe))))
            {
                LogHandler.Log("Start: Update ConsoleComponents.xml.", true);
                Utilities.SetConsoleComponentsRefCount();
                FileUtil.UpdateConsoleComponentVersion(gacList, Constants.ConsoleComponentsXml);
                LogHandler.Log("End: Update ConsoleComponents.xml.", true);
            }

            // The outer catch handles the unwrapped permission steps (registry, install dir, Temp,
            // HTML, Plates). An exception there skips every later folder and the End log line.
            // Later folders have their own try blocks, so a failure in one of them skips only that
            // folder.
            try
            {
                /* Set Registry and Directory permission */
                LogHandler.Log("Start: Set registry and directory permission", true);

                // Everyone (WorldSid) is granted permission on the HKLM key. This literal is the
                // same path as Constants.TalrelorRegKey.
                string registryPath = @"SOFTWARE\Talrelor";
                RegistryUtilEx.SetRegistryPermission(Registry.LocalMachine, registryPath,
                    WellKnownSidType.WorldSid);

                // The install directory itself only gets Administrators ownership and
                // Administrators permission. It does not get the Users and Everyone grants that
                // the subfolders below receive.
                if (Directory.Exists(Utilities.ICSInstallDir))
                {
                    Utilities.SetFolderOwnership(WellKnownSidType.BuiltinAdministratorsSid,
                        Utilities.ICSInstallDir);
                    Utilities.SetUserPermission(Utilities.ICSInstallDir,
                        WellKnownSidType.BuiltinAdministratorsSid);
                }

                // Temp, HTML, Plates, Connections INSIGHT/Bin, Utilities and the Script folder all
                // follow the same four-call pattern. Administrators take ownership, then Users and
                // Everyone get directory permission, then Administrators get user permission.
                if (isAnyICSInstalled  || Utilities.IsMassLynx())
                {
                    string tempDir = Path.Combine(Utilities.ICSInstallDir, "Temp");
                    if (Directory.Exists(tempDir))
                    {
                        Utilities.SetFolderOwnership(WellKnownSidType.BuiltinAdministratorsSid,
                            tempDir);
                        Utilities.SetDirectoryPermission(tempDir, WellKnownSidType.BuiltinUsersSid);
                        Utilities.SetDirectoryPermission(tempDir, WellKnownSidType.WorldSid);
                        Utilities.SetUserPermission(tempDir, WellKnownSidType.BuiltinAdministratorsSid);
                    }
                }

                // The HTML folder is handled only when IsEmpower is false and either an ICS
                // product or IsMassLynx() is present.
                if (!Utilities.IsEmpower)
                {
                    string htmlDir = Path.Combine(Utilities.ICSInstallDir, "HTML");

                    if (isAnyICSInstalled  || Utilities.IsMassLynx())
                    {
                        if (Directory.Exists(htmlDir))
                        {
                            Utilities.SetFolderOwnership(WellKnownSidType.BuiltinAdministratorsSid,
                                htmlDir);
                            Utilities.SetDirectoryPermission(htmlDir, WellKnownSidType.BuiltinUsersSid);
                            Utilities.SetDirectoryPermission(htmlDir, WellKnownSidType.WorldSid);
                            Utilities.SetUserPermission(htmlDir, WellKnownSidType.BuiltinAdministratorsSid);
                        }
                    }
                }

                string platesDir = Path.Combine(Utilities.ICSInstallDir, "Plates");
                // Plates and Utilities require an installed ICS product. IsMassLynx() alone does
                // not qualify.
                if (isAnyICSInstalled && Directory.Exists(platesDir))
                {
                    Utilities.SetFolderOwnership(WellKnownSidType.BuiltinAdministratorsSid,
                        platesDir);
                    Utilities.SetDirectoryPermission(platesDir, WellKnownSidType.BuiltinUsersSid);
                    Utilities.SetDirectoryPermission(platesDir, WellKnownSidType.WorldSid);
                    Utilities.SetUserPermission(platesDir, WellKnownSidType.BuiltinAdministratorsSid);
                }



                try
                {
                    // This step runs only when the product with this fixed code is installed, and
                    // only if its Connections INSIGHT/Bin folder exists.
                    if (Utilities.IsICSInstalled("{EC93AFCD-DDF4-482A-AB55-380363DDD488}"))
                    {
                        string connectionsDir = Path.Combine(Utilities.ICSInstallDir,
                            "Connections INSIGHT/Bin");
                        if (Directory.Exists(connectionsDir))
                        {
                            Utilities.SetFolderOwnership(WellKnownSidType.BuiltinAdministratorsSid,
                                connectionsDir);
                            Utilities.SetDirectoryPermission(connectionsDir, WellKnownSidType.BuiltinUsersSid);
                            Utilities.SetDirectoryPermission(connectionsDir, WellKnownSidType.WorldSid);
                            Utilities.SetUserPermission(connectionsDir, WellKnownSidType.BuiltinAdministratorsSid);
                        }
                    }
                }
                catch (Exception exp)
                {
                    Logger.WriteToErrorLog(exp.Message);
                }

                try
                {
                    string utilityDir = Path.Combine(Utilities.ICSInstallDir, "Utilities");
                    if (isAnyICSInstalled && Directory.Exists(utilityDir))
                    {
                        Utilities.SetFolderOwnership(WellKnownSidType.BuiltinAdministratorsSid,
                            utilityDir);
                        Utilities.SetDirectoryPermission(utilityDir, WellKnownSidType.BuiltinUsersSid);
                        Utilities.SetDirectoryPermission(utilityDir, WellKnownSidType.WorldSid);
                        Utilities.SetUserPermission(utilityDir, WellKnownSidType.BuiltinAdministratorsSid);
                    }
                }
                catch (Exception exp)
                {
                    Logger.WriteToErrorLog(exp.Message);
                }

                try
                {
                    // For IsEmpower, the Script folder sits in the parent of EmpowerBinDir. For
                    // example, C:\A\Bin gives C:\A\Script.
                    if (Utilities.IsEmpower)
                    {
                        string utilityDir = Path.Combine(
                            Directory.GetParent(Utilities.EmpowerBinDir).FullName,
                            "Script");

                        if (Directory.Exists(utilityDir))
                        {
                            Utilities.SetFolderOwnership(WellKnownSidType.BuiltinAdministratorsSid,
                                utilityDir);
                            Utilities.SetDirectoryPermission(utilityDir, WellKnownSidType.BuiltinUsersSid);
                            Utilities.SetDirectoryPermission(utilityDir, WellKnownSidType.WorldSid);
                            Utilities.SetUserPermission(utilityDir, WellKnownSidType.BuiltinAdministratorsSid);
                        }
                    }
                }
                catch (Exception exp)
                {
                    Logger.WriteToErrorLog(exp.Message);
                }
            

                LogHandler.Log("End: Set registry and directory permission", true);
            }
			catch (Exception exp)
            {
                Logger.WriteToErrorLog(exp.Message);
            }
            

            if (isAnyICSInstalled  || Utilities.IsMassLynx())
            {
                /* COM Register for Acquity module */
                LogHandler.Log("Start: Register ScriptHelper", true);
                // ScriptHelper.dll is registered only if the file exists. Otherwise the Start/End
                // log pair is written with nothing done in between.
                string dllfilename = Path.Combine(Utilities.ICSInstallDir, "Bin/ScriptHelper.dll");
                string registerServerProgram = @"regsvr32";
                // The path is quoted so paths containing spaces stay one argument. For example,
                // C:\P F gives /s "C:\P F/Bin/ScriptHelper.dll", and /s keeps regsvr32 from
                // showing dialogs.
                string registerServerArguments = string.Format("/s \"{0}\"", dllfilename);
                if (File.Exists(dllfilename))
                {
                    // Success is checked in two ways. First, a non-zero regsvr32 exit code is
                    // logged as an error. Then the registry is checked for the class key.
                    if (ProcessUtil.CreateProcessAndWait(
                        registerServerProgram, registerServerArguments) != 0)
                    {
                        // error result
                        Logger.WriteToAllLogs(string.Format(
                            Program.ResourceManager.GetString("ICI_Error_Register_Shared_Unknown"),
                            dllfilename));
                    }

                    try
                    {
                        // The key is opened for writing, so a denied access throws. That exception
                        // is caught below and logged as the same registration error.
                        using (RegistryKey scriptHelperKey = Registry.ClassesRoot.OpenSubKey(
                            @"Talrelor.ScriptHelper", true))
                        {
                            // A missing HKCR\Talrelor.ScriptHelper key is treated as a failed
                            // registration, even when regsvr32 returned 0.
                            if (scriptHelperKey == null && !string.IsNullOrEmpty(dllfilename))
                            {
                                // error result
                                Logger.WriteToAllLogs(string.Format(
                                    Program.ResourceManager.GetString("ICI_Error_Register_Shared_Unknown"),
                                    dllfilename));
                            }
                        }
                    }
                    catch (Exception acquityExcp)
                    {
                        // The exception is written to the console and to all logs as a
                        // registration error. Its message is also written to the error log.
                        Console.WriteLine(acquityExcp);
                        if (!string.IsNullOrEmpty(dllfilename))
                        {
                            // error result
                            Logger.WriteToAllLogs(string.Format(
                                Program.ResourceManager.GetString("ICI_Error_Register_Shared_Unknown"),
                                dllfilename));
                        }

                        Logger.WriteToErrorLog(acquityExcp.Message);
                    }
                }
                LogHandler.Log("End: Register ScriptHelper", true);
            }


            if (isAnyICSInstalled  || Utilities.IsMassLynx())
            {
                /* COM Register for Console */
                LogHandler.Log("Start: Register InstrIDL", true);
                // InstrIDL.dll goes through the same register-then-verify sequence as
                // ScriptHelper. Here the check is for the fixed interface key under
                // HKCR\Interface.
                string dllfilename = Path.Combine(Utilities.ICSInstallDir, "Bin/InstrIDL.dll");
                string registerServerProgram = @"regsvr32";
                string registerServerArguments = string.Format("/s \"{0}\"", dllfilename);
                if (File.Exists(dllfilename))
                {
                    if (ProcessUtil.CreateProcessAndWait(
                        registerServerProgram, registerServerArguments) != 0)
                    {
                        // error result
                        Logger.WriteToAllLogs(string.Format(
                            Program.ResourceManager.GetString("ICI_Error_Register_Shared_Unknown"),
                            dllfilename));
                    }

                    try
                    {
                        using (RegistryKey scriptHelperKey = Registry.ClassesRoot.OpenSubKey(
                            @"Interface\{11CB0046-D77D-4A82-B1AB-F2A19D7770C3}", true))
                        {
                            if (scriptHelperKey == null && !string.IsNullOrEmpty(dllfilename))
                            {
                                // error result
                                Logger.WriteToAllLogs(string.Format(
                                    Program.ResourceManager.GetString("ICI_Error_Register_Shared_Unknown"),
                                    dllfilename));
                            }
                        }
                    }
                    catch (Exception consoleExcp)
                    {
                        Console.WriteLine(consoleExcp);
                        if (!string.IsNullOrEmpty(dllfilename))
                        {
                            // error result
                            Logger.WriteToAllLogs(string.Format(
                                Program.ResourceManager.GetString("ICI_Error_Register_Shared_Unknown"),
                                dllfilename));
                        }

                        Logger.WriteToErrorLog(consoleExcp.Message);
                    }
                }
                LogHandler.Log("End: Register InstrIDL", true);
            }

            /* Register for nanoBSM */
            if (isAnyICSInstalled && Utilities.IsMassLynx())
            {
                string dllfilename = Path.Combine(Utilities.ICSInstallDir, "Bin/nAcquityBSMInstr.dll");
                if (File.Exists(dllfilename))
                {
                    /* COM Register for Acquity module */
                    LogHandler.Log("Start: Register nanoBSM", true);
                    string registerServerProgram = @"regsvr32";
                    string registerServerArguments = string.Format("/s \"{0}\"", dllfilename);

                    ProcessUtil.CreateProcessAndWait(
                        registerServerProgram, registerServerArguments);

                    LogHandler.Log("End: Register nanoBSM", true);
                }
            }

            // Two separate registry fix passes run for ICS installs: first through the Setup
            // instance, then through Utilities.
            if (isAnyICSInstalled)
            {
                LogHandler.Log("Start: Fix ICS Setup registry keys", true);
                setup.FixICSSetupRegistryKeys();
                LogHandler.Log("End: Fix ICS Setup registry keys", true);
            }

            if (isAnyICSInstalled)
            {
                LogHandler.Log("Start: Fix ICS Setup registry keys 2", true);
                Utilities.FixSetupRegistryKeysEx();
                LogHandler.Log("End: Fix ICS Setup registry keys 2", true);
            }

            LogHandler.Log("Start: Fix COM registry keys", true);
            // The COM registry key fix runs for every install type.
            setup.FixICSCOMRegistryKeys();
            LogHandler.Log("End: Fix COM registry keys", true);

            // The single & evaluates both flags. With bool operands the result is the same as with
            // &&.
            if (Utilities.Is64BitOperatingSystem & isAnyICSInstalled)
            {
                Utilities.ConvertAssemblyTox86();
            }

            // The InstrIDL/Help file sync and the console sync run after the COM registrations
            // above.
            if (isAnyICSInstalled  || Utilities.IsMassLynx())
            {
                LogHandler.Log("Start: Sync InstrIDL and Help files", true);
                Utilities.SyncFiles();
                LogHandler.Log("End: Sync InstrIDL and Help files", true);
            }

            if (isAnyICSInstalled  || Utilities.IsMassLynx())
            {
                LogHandler.Log("Start: Sync Console", true);
                setup.SyncConsole();
                LogHandler.Log("End: Sync Console", true);
            }

            /* Generate / Update all .cks file */
            if (checksum && Utilities.IsEmpower)
            {
                string empowerBinDir = Utilities.EmpowerBinDir;

                if (isAnyICSInstalled)
                {
                    LogHandler.Log("Start: update checksum files", true);


                    string chksFile = Path.Combine(Utilities.ICSInstallDir, @"Bin/cmn.cks");
                    string searchPattern = "InstrIDL*.*";
                    setup.ReCreateChecksum(chksFile, searchPattern);
                    string folderName = Path.Combine(Utilities.ICSInstallDir, "Bin");

                    // ChecksumShell.bat lives in the parent of EmpowerBinDir. Its text is read
                    // with the system default encoding and searched for chksFile exactly as built
                    // here, forward slash included. cmn.cks is added only when that exact string
                    // is absent.
                    string shellBatFile = Path.Combine(Directory.GetParent(empowerBinDir).FullName,
                       Constants.FileChecksumshellbat);
                    if (File.Exists(shellBatFile) &&
                        !File.ReadAllText(shellBatFile, System.Text.Encoding.Default).Contains(chksFile))
                    {
                        /* Update cmn.cks file */
                        Utilities.UpdateChecksumShellEx(folderName, chksFile, true);
                    }
                    LogHandler.Log("End: update checksum files", true);
                
                    LogHandler.Log("Start: update checksum files", true);

                    // ConfigureICSx64OS.exe is run with /r, and its exit code is not checked. This
                    // step reuses the same Start/End log text as the block above.
                    string commandLine = "/r";
                    ProcessUtil.CreateProcessAndWait(Path.Combine(Utilities.GetConfigureICSx64OSDir(),
                        "ConfigureICSx64OS.exe"), commandLine);

                    LogHandler.Log("End: update checksum files", true);
                }
                else
                {
                    // With no ICS product, the shell entry for Bin/cmn.cks is updated with false
                    // rather than true. HTML/dir.cks is rebuilt from every file, and then
                    // UpdateChecksumShell runs.
                    LogHandler.Log("Start: update checksum files", true);

                    string fileName = Path.Combine(Utilities.ICSInstallDir, "Bin");
                    string chksFile = Path.Combine(fileName, "cmn.cks");
                    Utilities.UpdateChecksumShellEx(fileName, chksFile, false);

                    chksFile = Path.Combine(Utilities.ICSInstallDir, "HTML/dir.cks");
                    string searchPattern = "*.*";
                    setup.ReCreateChecksum(chksFile, searchPattern);

                    Utilities.UpdateChecksumShell();

                    LogHandler.Log("End: update checksum files", true);
                }

            }
            else if (!Utilities.IsEmpower && isAnyICSInstalled)
            {
                LogHandler.Log("Start: update checksum files for non-empower", true);

                string chksFile = Path.Combine(Utilities.ICSInstallDir, @"Bin/cmn.cks");
                string searchPattern = "InstrIDL*.*";
                // Each rebuilt file is then registered with AddChecksumEntry under the same two
                // group strings. The folder and the file name are passed separately.
                setup.ReCreateChecksum(chksFile, searchPattern);
                setup.AddChecksumEntry("Common", "Infra",
                    Path.Combine(Utilities.ICSInstallDir, @"Bin"), "cmn.cks", true);

                // Two masks are passed in one space-separated string for the install-root dir.cks.
                searchPattern = "*.exe *.dll";
                chksFile = Path.Combine(Utilities.ICSInstallDir, @"dir.cks");
                setup.ReCreateChecksum(chksFile, searchPattern);
                setup.AddChecksumEntry("Common", "Infra",
                    Utilities.ICSInstallDir, "dir.cks", true);

                LogHandler.Log("End: update checksum files", true);
            }

            /* Update "Common" Checksum file */
            if (checksum && Utilities.IsEmpower)
            {
                LogHandler.Log("Start: Create Common Checksum", true);
                setup.CreateCommonChecksum(isAnyICSInstalled);
                LogHandler.Log("End: Create Common Checksum", true);
            }

            try
            {
                if (Utilities.IsEmpower)
                {
                    string dllFile = Path.Combine(Utilities.ICSInstallDir, @"bin/en/acq.cks");
                    string shellBatFile = Path.Combine(
                        Directory.GetParent(Utilities.EmpowerBinDir).FullName,
                       Constants.FileChecksumshellbat);

                    // acq.cks is regenerated only when the bat file already lists that path but
                    // the file is missing under bin/en.
                    if (File.Exists(shellBatFile) &&
                        File.ReadAllText(shellBatFile, System.Text.Encoding.Default).Contains(dllFile) &&
                        !File.Exists(dllFile))
                    {
                        /* Update the acq.cks file */
                        Utilities.UpdateChecksumShellEx(Path.Combine(Utilities.ICSInstallDir, @"bin/en"), dllFile, false);
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.WriteToErrorLog(exp.Message);
            }

            try
            {
                if (checksum && Utilities.IsEmpower)
                {
                    // Both product codes from Constants must be installed. This block and the ones
                    // below build paths from ICSInstalledDir, which is a separate member from
                    // ICSInstallDir.
                    if (Utilities.IsICSInstalled(Constants.PRODUCT_CODE_QDA) && Utilities.IsICSInstalled(Constants.PRODUCT_CODE_SQD2))
                    {
                        string searchPattern = "*.*";
                        string chksFile = Path.Combine(Utilities.ICSInstalledDir,
                            "Mass Spec/MassLynx/VxWorks/acq-md.cks");
                        setup.ReCreateChecksum(chksFile, searchPattern);
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.WriteToErrorLog(exp.Message);
            }

            try
            {
                // The else-if belongs to this product-code check, not to IsEmpower. The delete
                // branch runs when this product is absent but some ICS product is installed.
                if (Utilities.IsICSInstalled("{C8E02DB6-381C-440C-82D6-F8B266E2999B}"))
                {
                    if (Utilities.IsEmpower)
                    {
                        // With IsEmpower, each of en, ja, ko and zh-CHS gets its dir.cks rebuilt
                        // from A7890*.*. This happens only when that folder has no a7890.cks yet.
                        string searchPattern = "A7890*.*";

                        if (!File.Exists(Path.Combine(Utilities.ICSInstalledDir,
                            @"Bin/en/a7890.cks")))
                        {
                            /* Re create cks */
                            string chksFile = Path.Combine(Utilities.ICSInstalledDir, @"Bin/en/dir.cks");
                            setup.ReCreateChecksum(chksFile, searchPattern);
                        }

                        if (!File.Exists(Path.Combine(Utilities.ICSInstalledDir,
                            @"Bin/ja/a7890.cks")))
                        {
                            /* Re create cks */
                            string chksFile = Path.Combine(Utilities.ICSInstalledDir, @"Bin/ja/dir.cks");
                            setup.ReCreateChecksum(chksFile, searchPattern);
                        }

                        if (!File.Exists(Path.Combine(Utilities.ICSInstalledDir,
                            @"Bin/ko/a7890.cks")))
                        {
                            /* Re create cks */
                            string chksFile = Path.Combine(Utilities.ICSInstalledDir, @"Bin/ko/dir.cks");
                            setup.ReCreateChecksum(chksFile, searchPattern);
                        }

                        if (!File.Exists(Path.Combine(Utilities.ICSInstalledDir,
                            @"Bin/zh-CHS/a7890.cks")))
                        {
                            /* Re create cks */
                            string chksFile = Path.Combine(Utilities.ICSInstalledDir, @"Bin/zh-CHS/dir.cks");
                            setup.ReCreateChecksum(chksFile, searchPattern);
                        }
                    }
                }
                else if (isAnyICSInstalled)
                {
                    string chksFile;
                    string folderName;

                    try
                    {
                        // Each language folder has its own try block so one failure does not skip
                        // the others. The shell is updated while dir.cks still exists, and only
                        // then is the file deleted.
                        chksFile = Path.Combine(Utilities.ICSInstalledDir, @"Bin/en/dir.cks");
                        folderName = Path.Combine(Utilities.ICSInstalledDir, @"Bin/en");
                        if (File.Exists(chksFile))
                        {
                            Utilities.UpdateChecksumShellEx(folderName, chksFile, false);
                            File.Delete(chksFile);
                        }
                    }
                    catch (Exception exp)
                    {
                        Logger.WriteToErrorLog(exp.Message);
                    }

                    try
                    {
                        chksFile = Path.Combine(Utilities.ICSInstalledDir, @"Bin/ja/dir.cks");
                        folderName = Path.Combine(Utilities.ICSInstalledDir, @"Bin/ja");
                        if (File.Exists(chksFile))
                        {
                            Utilities.UpdateChecksumShellEx(folderName, chksFile, false);
                            File.Delete(chksFile);
                        }
                    }
                    catch (Exception exp)
                    {
                        Logger.WriteToErrorLog(exp.Message);
                    }

                    try
                    {
                        chksFile = Path.Combine(Utilities.ICSInstalledDir, @"Bin/ko/dir.cks");
                        folderName = Path.Combine(Utilities.ICSInstalledDir, @"Bin/ko");
                        if (File.Exists(chksFile))
                        {
                            Utilities.UpdateChecksumShellEx(folderName, chksFile, false);
                            File.Delete(chksFile);
                        }
                    }
                    catch (Exception exp)
                    {
                        Logger.WriteToErrorLog(exp.Message);
                    }

                    try
                    {
                        chksFile = Path.Combine(Utilities.ICSInstalledDir, @"Bin/zh-CHS/dir.cks");
                        folderName = Path.Combine(Utilities.ICSInstalledDir, @"Bin/zh-CHS");
                        if (File.Exists(chksFile))
                        {
                            Utilities.UpdateChecksumShellEx(folderName, chksFile, false);
                            File.Delete(chksFile);
                        }
                    }
                    catch (Exception exp)
                    {
                        Logger.WriteToErrorLog(exp.Message);
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.WriteToErrorLog(exp.Message);
            }

            /* Empower Help - Re-Generate Checksum file */
            if (checksum && Utilities.IsEmpower)
            {
                try
                {
                    // Help/dir.cks sits beside the Empower Bin folder's parent. It is created only
                    // if missing, so an existing file is never overwritten here.
                    string chksFile = Path.Combine(
                       Directory.GetParent(Utilities.EmpowerBinDir).FullName, "Help/dir.cks");
                    if (!File.Exists(chksFile))
                    {
                        /* Will generate one only if not generated previously */
                        setup.ReCreateChecksum(chksFile, "*.*");
                    }
                }
                catch (Exception exp)
                {
                    Logger.WriteToErrorLog(exp.Message);
                }
            }

            // Checksum entries are added or removed for every install type, after all the checksum
            // files above have been written.
            Utilities.AddRemoveChecksumEntries();

            // This no-argument IsICSInstalled overload decides on its own whether the shell update
            // runs. It is separate from the cached isAnyICSInstalled value.
            if(!Utilities.IsICSInstalled())
             {
                 Utilities.UpdateChecksumShell();
             }

            try
            {
                // The shell is cleaned up only for IsEmpower. The backup is taken afterward for
                // every install.
                if (Utilities.IsEmpower)
                {
                    Utilities.CleanupChecksumShell();
                }
            }
            catch (Exception exp)
            {
                Logger.WriteToErrorLog(exp.Message);
            }
            Utilities.BackupChecksumShell();

            // When neither an ICS product nor IsMassLynx() applies, Bin and Web Services under the
            // install directory are deleted recursively. This happens after earlier steps may have
            // touched them.
            if (!isAnyICSInstalled && !Utilities.IsMassLynx())
            {
                /* Clean up unwanted assemblies */
                LogHandler.Log("Start: Clean up", true);
                string basePath = Utilities.ICSInstallDir;

                string path = System.IO.Path.Combine(basePath, "Bin");
                Utilities utilities = new Utilities();
                utilities.RecursiveDelete(path);

                string webservicesPath = System.IO.Path.Combine(basePath, "Web Services");
                utilities.RecursiveDelete(webservicesPath);

                LogHandler.Log("End: Clean up", true);
            }

            LogHandler.Log("Start: Delete Shortcut", true);
            // ShortcutRemoveLnk is deleted from "Empower" when IsEmpower is set, and from
            // "Talrelor Instruments" otherwise. The three numbered shortcuts are deleted only in
            // the IsEmpower case.
            string shortcutFolderName = "Empower";
            if (Utilities.IsEmpower)
            {
                shortcutFolderName = "Empower";
                Utilities.DeleteShortcut(shortcutFolderName,
                    Properties.Resources.Shortcut01);
                Utilities.DeleteShortcut(shortcutFolderName,
                    Properties.Resources.Shortcut02);
                Utilities.DeleteShortcut(shortcutFolderName,
                    Properties.Resources.Shortcut03);
            }

            if (!Utilities.IsEmpower)
            {
                shortcutFolderName = "Talrelor Instruments";
            }

            Utilities.DeleteShortcut(shortcutFolderName,
                Properties.Resources.ShortcutRemoveLnk);

            LogHandler.Log("End: Delete Shortcut", true);

            if (isAnyICSInstalled)
            {
                LogHandler.Log("Start: Register server", true);
                // register the *server.exe
                try
                {
                    // get all files having server.exe suffix
                    foreach (string filename in Directory.GetFiles(Path.Combine(
                        Utilities.ICSInstalledDir, "Bin"), "*server.exe"))
                    {
                        // Every file in Bin matching *server.exe is run with -regserver, unless it
                        // is a managed assembly. An exception ends the loop for the remaining
                        // files.
                        if (!Utilities.IsManagedAssembly(filename))
                        {
                            ProcessUtil.CreateProcessAndWait(filename, "-regserver", false);
                        }
                    }
                }
                catch (Exception exp)
                {
                    Logger.WriteToErrorLog(exp.Message);
                }

                LogHandler.Log("End: Register server", true);

                /* Register .net assemblies */
                LogHandler.Log("Start: Register .net", true);
                try
                {
                    // Each module pairs a name (the key) with a registry path (the value). The
                    // assembly file name is the module name plus .dll.
                    foreach (KeyValuePair<object, object> item in FileUtil.GetModules())
                    {
                        string moduleName = item.Key as string;
                        string assemblyName = moduleName + ".dll";
                        string clsidKey = Path.Combine(item.Value as string, "CLSID");
                        string clsid = RegistryUtilEx.RegGetValue(
                            Registry.ClassesRoot, clsidKey, null);
                        string subKey = string.Empty;
                        if (!string.IsNullOrEmpty(clsid))
                        {
                            subKey = Path.Combine("CLSID", clsid);
                        }

                        // regasm.exe is taken from the directory of the runtime this helper runs
                        // on.
                        string fullRegasmPath = Path.Combine(
                            System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(),
                            "regasm.exe");

                        string assemblyFileName = assemblyName;
                        string assemblyPath = GACUtilEx.GetAssemblyPath(assemblyName);

                        // A module whose assembly path cannot be found in the GAC is skipped
                        // without any log entry.
                        if (!string.IsNullOrEmpty(assemblyPath))
                        {
                            bool invalidConfigFile = false;
                            try
                            {
                                // Opening the machine configuration serves only as a validity
                                // check. If it throws, regasm is not run and a registration
                                // failure is logged for that assembly.
                                ConfigurationFileMap configMap = new ConfigurationFileMap(System.Configuration.ConfigurationManager.OpenMachineConfiguration().FilePath);
                            }
                            catch (Exception exp)
                            {
                                Logger.WriteToErrorLog(exp.Message);
                                invalidConfigFile = true;
                            }

                            if (invalidConfigFile == false)
                            {
                                // For example, assemblyPath D:\G\X and module Foo give /silent
                                // "D:\G\X\Foo.dll".
                                string regasmArgument = string.Format("/silent \"{0}\"", Path.Combine(assemblyPath, assemblyFileName));
                                ProcessUtil.CreateProcessAndWait(fullRegasmPath, regasmArgument, false);
                            }
                            else
                            {
                                Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Registration_Failure"), assemblyFileName));
                            }
                        }
                    }
                }
                catch (Exception exp)
                {
                    Logger.WriteToErrorLog(exp.Message);
                }

                LogHandler.Log("End: Register .net", true);

                /* Register OCXs */
                LogHandler.Log("Start: Register OCX", true);
                try
                {
                    // regitser the ocx
                    string regsvrArgFormat = "/s \"{0}\"";
                    // get all files having .ocx extension
                    foreach (string filename in Directory.GetFiles(Path.Combine(
                        Utilities.ICSInstalledDir, "Bin"), "*.ocx"))
                    {
                        string regsvrArg = string.Format(regsvrArgFormat, filename);
                        // Every .ocx in Bin is registered silently. An exception stops the loop
                        // for the remaining files and is logged.
                        ProcessUtil.CreateProcessAndWait("regsvr32", regsvrArg, false);
                    }
                }
                catch (Exception exp)
                {
                    Logger.WriteToErrorLog(exp.Message);
                }

                LogHandler.Log("End: Register OCX", true);
            }

            if (Utilities.IsEmpower)
            {
                try
                {
                    FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(
                        Utilities.EmpowerBinDir + @"/Empower.exe");
                    // The version is built as Major.Minor.Build.Private from Empower.exe's version
                    // resource. The toolkit is re-registered for any version other than the exact
                    // string compared below.
                    string version = fileVersionInfo.FileMajorPart + "."
                        + fileVersionInfo.FileMinorPart + "."
                        + fileVersionInfo.FileBuildPart + "."
                        + fileVersionInfo.FilePrivatePart;

                    if (!version.Equals("7.0.3471.902"))
                    {
                        LogHandler.Log("Start: Register Toolkit", true);
                        Utilities.ReRegisterEmpowerToolKit();
                        LogHandler.Log("End: Register Toolkit", true);
                    }
                }
                catch (Exception exp)
                {
                    Logger.WriteToErrorLog(exp.Message);
                }
            }

            // These last steps run unconditionally and unwrapped. CloseChecksum must come before
            // the final log lines and CloseLogFile, matching the opening order.
            Utilities.TagHTMLValue();

            Cleanup.UpdateMachineConfigForPseudo();
            
            Cleanup.DeleteLeftoverRegistryKeys();

            setup.CloseChecksum();
            LogHandler.Log("========  Companion Ended. ========", true);
            LogHandler.Log("========================================================", false);
            Logger.CloseLogFile();
        }

    }
}
