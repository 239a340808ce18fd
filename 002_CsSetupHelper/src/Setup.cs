using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.ServiceProcess;
using System.Collections;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Management;
using System.Security.Principal;
using System.Windows.Forms;
using System.Resources;

namespace Talrelor.Deployment.SetupHelper
{
    /// <summary>
    /// Entry points for setup scripts, mostly thin wrappers over helper classes. Many methods catch
    /// and discard their own exceptions, so failure often shows only in logs.
    /// </summary>
    public class Setup
    {
        #region New APIs on Vista
        public static string GetLatestUtilityVersion()
        {
            return GACUtilEx.GetLatestVersion();
        }
        
        public string GetLatestVersionEx(string file)
        {
            string ver = GACUtilEx.GetLatestVersion(file);

            return ver;
        }
        
        public bool UpdateComponentVersionEx(string xmlFile)
        {
            return FileUtil.UpdateComponentVersionEx(xmlFile);
        }
        #endregion

        #region "Operational methods - static methods"
        public bool UpdateICSRunTimePolicy()
        {
            bool ret = true;
            ArrayList assemblyList = new ArrayList();
            assemblyList.Add("Talrelor.ACQUITY.Utilities");
            assemblyList.Add("Talrelor.ACQUITY.CommonForms");
            assemblyList.Add("Talrelor.ACQUITY.CounterControl");
            assemblyList.Add("Talrelor.ACQUITY.ControlUtilities");
            assemblyList.Add("Talrelor.ACQUITY.LogWriter");
            assemblyList.Add("Talrelor.ACQUITY.PlotControl");
            assemblyList.Add("Talrelor.ACQUITY.Remote");
            assemblyList.Add("Talrelor.Acquity.RemoteStatusClient");
            assemblyList.Add("Talrelor.ACQUITY.StatusCollator");
            assemblyList.Add("Talrelor.ACQUITYPlot");
            assemblyList.Add("Talrelor.ACQUITY.IInstrumentSystem");
            assemblyList.Add("Talrelor.ACQUITY.InstrumentSystem");
            assemblyList.Add("Talrelor.ACQUITY.InstrumentSystemClient");
            assemblyList.Add("Talrelor.ACQUITY.Samples");
            assemblyList.Add("Talrelor.ACQUITY.SolventLibrary");
            assemblyList.Add("INSTRUMENTIFCLib");
            assemblyList.Add("Talrelor.ACQUITY.SystemControlPanel");
            assemblyList.Add("Talrelor.ACQUITY.GraphicalGradientTableControl");
            assemblyList.Add("Talrelor.ACQUITY.Printing");
            assemblyList.Add("Talrelor.ACQUITY.AMTUtilities");
            assemblyList.Add("AxInterop.InstrumentEditorControlEDITMGRLib");
            assemblyList.Add("Interop.InstrumentEditorControlEDITMGRLib");

            string frameworkInstallRoot = string.Empty;

            string dotNetPath = @"SOFTWARE\Microsoft\.NETFramework";
            // A 64-bit process reads the Wow6432Node path of the framework key instead of the
            // native one.
            if (IntPtr.Size * 8 == 64) dotNetPath = @"SOFTWARE\Wow6432Node\Microsoft\.NETFramework";
            string dataName = @"InstallRoot";
            RegistryKey key = Registry.LocalMachine.OpenSubKey(dotNetPath);

            if (!(key == null))
            {
                frameworkInstallRoot = key.GetValue(dataName).ToString();
            }

            if (frameworkInstallRoot != string.Empty)
            {
                foreach (string assemblyName in assemblyList)
                {
                     FileUtil.UpdateMachineConfig(assemblyName);
                }
	        }
	        else
	        {
                // False means only that InstallRoot was not found. The results of
                // UpdateMachineConfig are not collected.
                ret = false;
	        }
	        return ret;
        }

        public void UpdateICSRunTimePolicyEx()
        {
            FileUtil.UpdateMachineConfigEx(PopulateAssemblyList());
        }
        
        /// <summary>
        /// Every entry starts at 0.0.0.0. The table goes to GACUtilEx.GetLatestVersionEx only when
        /// the framework install root is found; otherwise it is returned untouched. Hashtable.Add
        /// throws on a duplicate key.
        /// </summary>
        public static Hashtable PopulateAssemblyList()
        {
            Hashtable assemblyList = new Hashtable();
            // A single Version instance is shared by every entry.
            Version version000 = new Version("0.0.0.0");

            assemblyList.Add("Talrelor.ACQUITY.Utilities.dll", version000);
            assemblyList.Add("Talrelor.ACQUITY.CommonForms.dll", version000);
            assemblyList.Add("Talrelor.ACQUITY.CounterControl.dll", version000);
            assemblyList.Add("Talrelor.ACQUITY.ControlUtilities.dll", version000);
            assemblyList.Add("Talrelor.ACQUITY.LogWriter.dll", version000);
            assemblyList.Add("Talrelor.ACQUITY.PlotControl.dll", version000);
            assemblyList.Add("Talrelor.ACQUITY.Remote.dll", version000);
            assemblyList.Add("Talrelor.Acquity.RemoteStatusClient.dll", version000);
            assemblyList.Add("Talrelor.ACQUITY.StatusCollator.dll", version000);
            assemblyList.Add("Talrelor.ACQUITYPlot.dll", version000);
            assemblyList.Add("Talrelor.ACQUITY.IInstrumentSystem.dll", version000);
            assemblyList.Add("Talrelor.ACQUITY.InstrumentSystem.dll", version000);
            assemblyList.Add("Talrelor.ACQUITY.InstrumentSystemClient.dll", version000);
            assemblyList.Add("Talrelor.ACQUITY.Samples.dll", version000);
            assemblyList.Add("Talrelor.ACQUITY.SolventLibrary.dll", version000);
            assemblyList.Add("INSTRUMENTIFCLib.dll", version000);
            assemblyList.Add("Talrelor.ACQUITY.AutoMethodTransition.dll", version000);
            assemblyList.Add("Talrelor.ACQUITY.SystemControlPanel.dll", version000);
            assemblyList.Add("Talrelor.ACQUITY.GraphicalGradientTableControl.dll", version000);
            assemblyList.Add("Talrelor.ACQUITY.Printing.dll", version000);
            assemblyList.Add("Talrelor.ACQUITY.AMTUtilities.dll", version000);
            assemblyList.Add("AxInterop.InstrumentEditorControlEDITMGRLib.dll", version000);
            assemblyList.Add("Interop.InstrumentEditorControlEDITMGRLib.dll", version000);

            string frameworkInstallRoot = string.Empty;
            string dotNetChildKey = @"SOFTWARE\Microsoft\.NETFramework";
            if (IntPtr.Size * 8 == 64)
                dotNetChildKey = @"SOFTWARE\Wow6432Node\Microsoft\.NETFramework";
            string dataName = @"InstallRoot";
            RegistryKey key = Registry.LocalMachine.OpenSubKey(dotNetChildKey);
            if (!(key == null))
            {
                frameworkInstallRoot = key.GetValue(dataName).ToString();
            }
            else
            {
                Logger.WriteToAllLogsEx(Program.ResourceManager.GetString("ICI_Error_Dot_Net_Path"));
            }

            if (frameworkInstallRoot != string.Empty)
            {
                //get package versions from GAC
                GACUtilEx.GetLatestVersionEx(assemblyList);
            }
            return assemblyList;
        }
        
        public int CompareFileTimeStamp(string path1, string path2)
        {
            return FileUtil.CompareTimeStamp(path1, path2);
        }
        
        // functions for handling checksum.exe
        public void OpenChecksum()
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();

                byte[] buf = new byte[] {};
                // The name must equal the manifest resource name exactly. If it does not,
                // GetManifestResourceStream returns null and stream.Length throws into the catch
                // below.
                using (Stream stream = assembly.GetManifestResourceStream("Talrelor.Deployment.SetupHelper.Resources.makecksm.exe"))
                {
                   buf = new byte[stream.Length];
                   stream.Read(buf, 0, buf.Length);
                }

                // The extracted tool goes to the temp folder under Constants.Skckm2.
                // ReCreateChecksum and CloseChecksum use the same path, so OpenChecksum must run
                // before them.
                using (Stream stream = File.Create(Path.Combine(Path.GetTempPath(), Constants.Skckm2)))
                {
                   stream.Write(buf, 0, buf.Length);
                }
            }
            catch (Exception e)
            {
                Logger.WriteToErrorLog("OpenChecksum");
                Logger.WriteToErrorLog(e.Message);
            }
        }

        public void ReCreateChecksum(string cksPath, string fileExts)
        {
            try
            {
                string ckPath = Path.Combine(Path.GetTempPath(), Constants.Skckm2);
                // cksPath is quoted, but fileExts is not, so each space-separated pattern becomes
                // its own argument. Example: "D:\App\Bin\acq.cks" /m *.dll *.exe.
                string arguments = string.Format("\"{0}\" /m {1}", cksPath, fileExts);

                // Without the extracted tool nothing runs and only a log line is written.
                if (File.Exists(ckPath))
                {
                    ProcessUtil.CreateProcessAndWait(ckPath, arguments, false);
                }
                else
                {
                    Logger.WriteToErrorLog(string.Format("{0} is not found!", ckPath));
                }
            }
            catch (Exception e)
            {
                Logger.WriteToErrorLog("ReCreateChecksum");
                Logger.WriteToErrorLog(e.Message);
            }

        }

        public void CloseChecksum()
        {
            try
            {
                string ckPath = Path.Combine(Path.GetTempPath(), Constants.Skckm2);
                if (File.Exists(ckPath))
                {
                    File.Delete(ckPath);
                }
            }
            catch (Exception e)
            {
                Logger.WriteToErrorLog("CloseChecksum");
                Logger.WriteToErrorLog(e.Message);
            }
        }

        public void RunTalrelorCorFlags()
        {
            try
            {
                string binDir = string.Empty;
                string instrumentsRegistryPath = @"SOFTWARE\Talrelor\Instruments";
                if (IntPtr.Size * 8 == 64)
                    instrumentsRegistryPath = @"SOFTWARE\Wow6432Node\Talrelor\Instruments";
                string htmlDirectoryRegistryID = @"HTMLDirectory";
                
                // Bin is a sibling of the registered HTML directory, so HTMLDirectory D:\App\HTML
                // gives D:\App\Bin.
                binDir = Path.Combine(Directory.GetParent(RegistryUtilEx.RegGetValue(instrumentsRegistryPath, htmlDirectoryRegistryID)).FullName, "Bin");

                if (binDir.Contains(" "))
                {
                    // Quotes keep a path with spaces as one process argument. Every place that
                    // needs a real path trims them again.
                    binDir = string.Format(@"""{0}""", binDir);   // add double quotes
                }

                // The utility sits next to Bin under the same parent, so for D:\App\Bin this gives
                // D:\App\Utilities/TalrelorCorFlags/TalrelorCorFlags.exe. The quotes added above
                // are trimmed first, because GetParent needs a plain path.
                string corFlagsPath = Path.Combine(Directory.GetParent(binDir.Trim('"')).FullName, @"Utilities/TalrelorCorFlags/TalrelorCorFlags.exe");

                Type corFlagsType = Assembly.LoadFile(corFlagsPath).GetType("TalrelorCorFlags.WCorFlags");
                MethodInfo callMethod = corFlagsType.GetMethod("FindAssemblies", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string) }, null);
                object[] parameters = new object[] { binDir };
                object corFlags = Activator.CreateInstance(corFlagsType);
                // The utility's WCorFlags.FindAssemblies is loaded and called in process to count
                // candidates. Fewer than one ends the method here, so no conversion process runs
                // and acq.cks is not rebuilt.
                if ((int)callMethod.Invoke(corFlags, parameters) < 1)
                    return;

                // The path follows -p with no space, e.g. -p"D:\My App\Bin" -convert. That is why
                // binDir keeps its quotes here.
                string args = string.Format("-p{0} -convert", binDir);   // arguments

                ProcessUtil.CreateProcessAndWait(corFlagsPath, args, false);

                // The checksum is rebuilt only after the conversion process has been waited on, so
                // acq.cks covers the files as they stand afterwards.
                if (Utilities.IsEmpower)
                {
                    // The trailing space on each constant keeps the concatenated patterns
                    // separated. The list matches the acq.cks patterns in CreateCommonChecksum.
                    const string SharedFiles = @"nunit*.dll og901as.dll RWUXThemeS.dll ScriptHelper.dll *Profile.exe sfl202as.dll ";
                    const string ConsoleFiles = @"ACQUITYConsole.exe ACQUITYLog*.* AcquityPlot*.* ACQUITYServer.exe start*.exe *ControlEditMgr.ocx ";
                    const string RuntimeFiles = @"atl*.* mfc*.* msv*.* ";
                    ReCreateChecksum(Path.Combine(binDir.Trim('"'), "acq.cks"), SharedFiles + ConsoleFiles + RuntimeFiles);
                }
            }
            catch (Exception)
            {
 
            }
        }

        public void RemoveOracle(string oracleHome)
        {
            if (Directory.Exists(oracleHome) == true)
            {
                string serviceName = "TalrelorService";
                //1. Stop TalrelorService
                if (ServiceUtil.FindService(serviceName))
                {
                    // The service is stopped only if it exists, and the StopService result is not
                    // checked before removal proceeds.
                    ServiceUtil.StopService(serviceName);
                }

                OracleUtil.RemoveOracle(oracleHome);
            }
        }

        public void InstallOracle(string mediaDir, string responseFile)
        {
            if (Directory.Exists(mediaDir) == true)
            {
                OracleUtil.LaunchOracleSetup(mediaDir, responseFile);
            }
        }

        public void ConfigureOracleResponseFile(string responseFile, string stageLocation, string oracleHome, string oracleHomeName)
        {
            if (File.Exists(responseFile) == true)
            {
                // Refresh ORACLE_HOME and ORACLE_HOME_NAME in responsefile
                OracleUtil.ConfigOUIResponseFile(responseFile, stageLocation, oracleHome, oracleHomeName); 

            }
        }
        
        public int IsAnyICSFound()
        {
            // Convert.ToInt32 maps true to 1 and false to 0 for callers expecting an integer.
            return Convert.ToInt32(Utilities.IsAnyICSInstalled());
        }

        public int IsICSInstalled(string productCode)
        {
            return Convert.ToInt32(Utilities.IsICSInstalled(productCode));
        }
        
        public string GetStartMenuPrograms()
        {
            return Utilities.GetSpecialFolderPath(23);      //Environment.SpecialFolder.CommonPrograms
        }

        public void ConfigWindowsFirewallException(bool action)
        {
            Utilities.ConfigWindowsFirewall(action);
        }
        
        public void RemoveObsoleteConnectionsInsight()
        {
            Utilities.RemoveObsoleteConnections();
        }
        
        public int LaunchAppAndWaitEx(string proc, string cmdLine, string workingDir, int waitFor)
        {        
            return ProcessUtil.CreateProcessAndWait(proc, cmdLine, workingDir, waitFor);
        }
            
        public string VerFindProductVersion(string fileName)
        {
            return Utilities.GetProductVersion(fileName);
        }
        
        public void RegDbSetMultiStringValue(string regKey, string valueName, string value)
        {
            try
            {
                // Existing strings and the new value are joined with spaces, then split on space,
                // comma and semicolon. Duplicates are dropped, so {"a;b"} plus "b c" yields the
                // set a, b, c. A value containing a space is stored as separate strings.
                string[] values = RegistryUtilEx.RegGetValueMulti(regKey, valueName);
                string vs = string.Empty;
                foreach (string v in values)
                {
                    vs += v + " ";
                }
                vs += value;
                
                // remove yet duplicate string array.
                Dictionary<string, bool> tokens = new Dictionary<string, bool>();
                // currently ( only option) split by both semi-colon and white-space characters.
                foreach (string s in vs.Split(new char[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // The duplicate check is case-sensitive, so "A" and "a" are both kept.
                    if (!tokens.ContainsKey(s))
                    tokens.Add(s, true);
                }
                
                string[] rvalue = new string [tokens.Count];
                int i = 0;
                foreach (string s in tokens.Keys)
                {
                    rvalue[i] = s;
                    i++;
                }

                // The result replaces the whole REG_MULTI_SZ value. Any exception is discarded
                // silently.
                RegistryUtilEx.RegSetValueEx(regKey, valueName, rvalue, RegistryValueKind.MultiString);
            }
            catch (Exception)
            {

            }
        }
        #endregion

        #region "Addational functions for ICS (Talrelor.Deployment.SetupHelper.dll)"
        public void FixICSSetupRegistryKeys()
        {
            Utilities.FixSetupRegistryKeys();
        }

        public void FixICSCOMRegistryKeys()
        {
            Utilities.FixCOMRegistryKeys("Talrelor.ACQUITY.LogWriter.dll", "{94F4F66E-59BE-412E-BB12-B87AC0A2AB7E}");
            Utilities.FixCOMRegistryKeys("Talrelor.ACQUITY.SystemControlPanel.dll", "{4D954CBE-078D-44FC-85CB-7EBAB134EF6C}");
            Utilities.FixCOMRegistryKeys("Talrelor.ACQUITY.RemoteStatusClient.dll", "{795EDBAA-0F65-40AD-A849-85D74352902C}");
            Utilities.FixCOMRegistryKeys("Talrelor.ACQUITY.SolventLibrary.dll", "{5D5A790B-DC65-4473-8DBE-B86D59991697}");
        }
        
        public void SyncConsole()
        {
            if (Utilities.ICSFound() == true || Utilities.IsMassLynx() == true)
            {

                try
                {

                    Version latestUtilVersion = new Version(GACUtilEx.GetLatestVersion(Constants.FileTalrelorAcquityUtilities));
                    Version consoleVersion;
                    string installedICSDir;
                    string srcDir;
                    string destDir;
                    
                    installedICSDir = Utilities.ICSInstalledDir;
                    
                    // ProductVersion must parse as a Version. Null or text such as "1.2 beta"
                    // throws, and the empty catch turns that into no action.
                    consoleVersion = new Version( FileVersionInfo.GetVersionInfo(Path.Combine(installedICSDir, @"Bin/AcquityConsole.exe")).ProductVersion);

                                        
                    //Check whether update is required.
                    if ((consoleVersion.Major == latestUtilVersion.Major && consoleVersion.Minor != latestUtilVersion.Minor) || consoleVersion.Major != latestUtilVersion.Major)
                    {
                        // The store folder is named Major.Minor only, e.g. 1.60, under %windir%.
                        srcDir = string.Format(@"IcsAppStore/{0}.{1}", latestUtilVersion.Major, latestUtilVersion.Minor);
                        srcDir = Path.Combine(Environment.GetEnvironmentVariable("windir"), srcDir);
                        destDir = Path.Combine(installedICSDir, "Bin");
                        File.Copy(Path.Combine(srcDir, "AcquityConsole.exe"), Path.Combine(destDir, "AcquityConsole.exe"), true);
                        File.Copy(Path.Combine(srcDir, "AcquityServer.exe"), Path.Combine(destDir, "AcquityServer.exe"), true);
                    }
                }
                catch (Exception)
                {

                }
            }
            
        }
        
        public static void ValidateConsole()
        {
            if (Utilities.ICSFound() == true || Utilities.IsMassLynx() == true)
            {

                try
                {

                    Version latestUtilVersion = new Version(GACUtilEx.GetLatestVersion(Constants.FileTalrelorAcquityUtilities));
                    Version consoleVersion;
                    string installedICSDir;
                    string console;
                    
                    installedICSDir = Utilities.ICSInstalledDir;
                    console = Path.Combine(installedICSDir, @"Bin/AcquityConsole.exe");

                    consoleVersion = new Version(FileVersionInfo.GetVersionInfo(console).ProductVersion);

                    //Check whether update is required.
                    if ((consoleVersion.Major == latestUtilVersion.Major && consoleVersion.Minor != latestUtilVersion.Minor) || consoleVersion.Major != latestUtilVersion.Major)
                    {
                        // This applies the same rule as SyncConsole but only logs the mismatch and
                        // copies nothing.
                        Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Incorrect_Console_Version"), console, latestUtilVersion));
                    }
                }
                catch (Exception)
                {

                }
            }
        }

        public string GetSyncConsoleVersion()
        {

            string syncVersion = string.Empty;
            // Only ICSFound is checked here, without IsMassLynx. The result is "" when no sync is
            // needed or on any error, otherwise e.g. "1.60".
            if (Utilities.ICSFound() == true)
            {

                try
                {

                    Version latestUtilVersion = new Version(GACUtilEx.GetLatestVersion(Constants.FileTalrelorAcquityUtilities));
                    Version consoleVersion;
                    string installedICSDir;

                    installedICSDir = Utilities.ICSInstalledDir;

                    consoleVersion = new Version(FileVersionInfo.GetVersionInfo(Path.Combine(installedICSDir, @"Bin/AcquityConsole.exe")).ProductVersion);


                    //Check whether update is required.
                    if ((consoleVersion.Major == latestUtilVersion.Major && consoleVersion.Minor != latestUtilVersion.Minor) || consoleVersion.Major != latestUtilVersion.Major)
                    {
                        syncVersion = string.Format(@"{0}.{1}", latestUtilVersion.Major, latestUtilVersion.Minor);
                    }
                }
                catch (Exception)
                {

                }
            }

            return syncVersion;
        }
        
        public void UpdateChecksum()
        {
            Utilities.UpdateChecksumShell();
        }
        
        public void SyncCI(string source)
        {
            Utilities.SyncFiles(source);
        }

        public void CleanupIcsAppStore()
        {
            // for cleaning up IcsAppStore
            try
            {
                string installedICSDir;
                string dirPath;
                Version instVer;
                Version appVer;

                installedICSDir = Utilities.ICSInstalledDir;
                instVer = new Version(FileVersionInfo.GetVersionInfo(Path.Combine(installedICSDir, @"Bin/AcquityConsole.exe")).ProductVersion);

                dirPath = Path.Combine(Environment.GetEnvironmentVariable("windir"), @"ICSAppStore/1.50");
                appVer = new Version(FileVersionInfo.GetVersionInfo(Path.Combine(dirPath, "AcquityConsole.exe")).ProductVersion);

                // The 1.50 store is refreshed from the installed Bin only when its console has
                // Major above 1 and the install is exactly 1.50. Otherwise both store files are
                // deleted. A missing store console makes GetVersionInfo throw, and the empty catch
                // absorbs it.
                if (appVer.Major > 1 && instVer.Major == 1 && instVer.Minor == 50)
                {
                    string binDir;

                    binDir = Path.Combine(installedICSDir, "Bin");
                    File.Copy(Path.Combine(binDir, "AcquityConsole.exe"), Path.Combine(dirPath, "AcquityConsole.exe"), true);
                    File.Copy(Path.Combine(binDir, "AcquityServer.exe"), Path.Combine(dirPath, "AcquityServer.exe"), true);
                }
                else
                {
                    File.Delete(Path.Combine(dirPath, "AcquityConsole.exe"));
                    File.Delete(Path.Combine(dirPath, "AcquityServer.exe"));
                }

            }
            catch (Exception)
            {

            }                        
        }
        
        public void DeployFirmware(string workingDir, string namePattern)
        {
            try
            {
                FileUtil fileUtil = new FileUtil();
                string srcDir = null;

                if (workingDir != null)
                    srcDir = Directory.GetParent(workingDir.TrimEnd(null).TrimEnd(new char[] { '\\', '/' })).FullName;

                if (!string.IsNullOrEmpty(srcDir))
                    fileUtil.DeployFirmware(srcDir, namePattern.TrimEnd(null));

            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        public void DeployFirmwareEx(string sourceDir, string productName)
        {
            try
            {
                FileUtil fileUtil = new FileUtil();
                ArrayList declaredFirmwareList = new ArrayList();
                string srcDir = null;

                //parse all products in pkgdef files matching product name, and pull up required firmware into firmware list
                if (sourceDir != null)
                {
                    // pkgdef files are searched in sourceDir itself, while firmware is deployed
                    // from its parent. For "C:\Media\Disk1" that means pkgdefs in Disk1 and
                    // firmware from C:\Media.
                    string dir = sourceDir.TrimEnd(null).TrimEnd(new char[] { '\\', '/' });
                    string pn = productName.TrimEnd(null).TrimEnd(new char[] { '\\', '/' });

                    srcDir = Directory.GetParent(dir).FullName;

                    if (!string.IsNullOrEmpty(dir))
                    {
                        try
                        {
                            foreach (string pkgDef in Directory.GetFiles(dir, "*.pkgdef"))
                            {
                                if (File.Exists(pkgDef))
                                {
                                    try
                                    {
                                        XmlDocument pkgDefXmlDoc = new XmlDocument();
                                        pkgDefXmlDoc.Load(pkgDef);

                                        XmlNode productNameNode = pkgDefXmlDoc.SelectSingleNode("//ProductName");
                                        if (productNameNode != null)
                                        {
                                            string productNameInPkg = productNameNode.InnerText;

                                            // Product names match case-insensitively. Every
                                            // matching pkgdef adds its entries, so a firmware name
                                            // can appear in the list more than once.
                                            if (pn.ToLower() == productNameInPkg.ToLower())
                                            {
                                                //copy pkgdef to settings
                                                string settingsDir = Path.Combine(Utilities.ICSInstalledDir, "Settings");
                                                // The copy is named after the ProductName text in
                                                // the file. RemoveFirmwareEx opens
                                                // Settings\<productName>.pkgdef, so the two names
                                                // must match for removal to find it.
                                                File.Copy(pkgDef, Path.Combine(settingsDir, string.Format("{0}.pkgdef", productNameInPkg)), true);

                                                XmlNodeList firmwareNode = pkgDefXmlDoc.SelectNodes("//Firmware");
                                                foreach (XmlNode firmware in firmwareNode)
                                                {                                                    
                                                    foreach (XmlNode firmwareEntry in firmware.ChildNodes)
                                                    {
                                                        // Each child of every Firmware element supplies one
                                                        // file name through its InnerText.
                                                        string firmwareName = firmwareEntry.InnerText;
                                                        declaredFirmwareList.Add(firmwareName);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // A pkgdef that fails to load or copy is logged and
                                        // skipped. The remaining files are still read.
                                        Console.WriteLine(e);
                                        Logger.WriteToErrorLog(e.Message);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                            Logger.WriteToErrorLog(e.Message);
                        }
                    }                    
                }

                if (!string.IsNullOrEmpty(srcDir))
                    fileUtil.DeployFirmware(srcDir, declaredFirmwareList);

            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        public void RemoveFirmwareEx(string productName)
        {
            try
            {
                ArrayList declaredFirmwareList = new ArrayList();
                string destDir = null;

                //get firmware from pkgdef files matching product name and place in firmware list
                string settingsDir = Path.Combine(Utilities.ICSInstalledDir, "Settings");
                string pn = productName.TrimEnd(null).TrimEnd(new char[] { '\\', '/' });

                if (!string.IsNullOrEmpty(settingsDir))
                {
                    try
                    {
                        // Only Settings\<pn>.pkgdef is read here. The ProductName check is
                        // repeated against its contents.
                        string pkgDef = Path.Combine(settingsDir, string.Format("{0}.pkgdef", pn));
                        if (File.Exists(pkgDef))
                        {
                            try
                            {
                                XmlDocument pkgDefXmlDoc = new XmlDocument();
                                pkgDefXmlDoc.Load(pkgDef);

                                XmlNode productNameNode = pkgDefXmlDoc.SelectSingleNode("//ProductName");
                                if (productNameNode != null)
                                {
                                    string productNameInPkg = productNameNode.InnerText;

                                    if (pn.ToLower() == productNameInPkg.ToLower())
                                    {
                                        XmlNodeList firmwareNode = pkgDefXmlDoc.SelectNodes("//Firmware");
                                        foreach (XmlNode firmware in firmwareNode)
                                        {
                                            foreach (XmlNode firmwareEntry in firmware.ChildNodes)
                                            {
                                                string firmwareName = firmwareEntry.InnerText;
                                                declaredFirmwareList.Add(firmwareName);
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e);
                                Logger.WriteToErrorLog(e.Message);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                        Logger.WriteToErrorLog(e.Message);
                    }
                }

                destDir = Path.Combine(Utilities.ICSInstalledDir, "Firmware");
                foreach (string firmware in declaredFirmwareList)
                {
                    try
                    {
                        if (File.Exists(Path.Combine(destDir, firmware)))
                        {
                            // Attributes are reset first because File.Delete throws on a read-only
                            // file.
                            File.SetAttributes(Path.Combine(destDir, firmware), FileAttributes.Normal);
                            File.Delete(Path.Combine(destDir, firmware));
                        }

                    }
                    catch (Exception e)
                    {
                        // Each file's failure is logged on its own, so one locked file does not
                        // stop the other deletions.
                        Console.WriteLine(e);
                        Logger.WriteToErrorLog(e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Logger.WriteToErrorLog(e.Message);
            }
        }

        public void AddChecksumEntry(string element, string type, string dir, string cks, bool add = true)
        {
            FileUtil.AddRemoveChecksumEntry(element, type, Path.Combine(Utilities.ICSInstalledDir, dir), cks, add);
        }
        
        public void AddChecksumEntryEx(string entry)
        {
            try
            {
                char[] del = { '#' };
                // Expected format is element#type#dir#cks, e.g. Common#Infra#Bin#cmn.cks, with dir
                // relative to ICSInstalledDir. Fewer than four fields does nothing, and extra
                // fields are ignored.
                string[] values = entry.TrimEnd(null).Split(del);

                if (values.Length > 3)
                {
                    string element = values[0];
                    string type = values[1];
                    string strDir = values[2];
                    string cks = values[3].TrimEnd(null);

                    // dir is relative path to ICS Install dir.
                    if (Utilities.IsEmpower)
                        Utilities.UpdateChecksumShell(Path.Combine(Utilities.ICSInstalledDir, strDir), cks, true);
                    else
                        FileUtil.AddRemoveChecksumEntry(element, type, Path.Combine(Utilities.ICSInstalledDir, strDir), cks, true);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        public void AddRemoveChecksumEntryEx(string entry, bool remove)
        {
            try
            {
                char[] del = { '#' };
                string[] values = entry.TrimEnd(null).Split(del);

                if (values.Length > 3)
                {
                    string element = values[0];
                    string type = values[1];
                    string strDir = values[2];
                    string cks = values[3].TrimEnd(null);

                    if (!remove)
                    {
                        // dir is relative path to ICS Install dir.
                        if (Utilities.IsEmpower)
                            Utilities.UpdateChecksumShellEx(Path.Combine(Utilities.ICSInstalledDir, strDir), cks, true);
                        else
                            FileUtil.AddRemoveChecksumEntry(element, type, Path.Combine(Utilities.ICSInstalledDir, strDir), cks, true);
                    }
                    else
                    {
                        //remove checksum value. It is needed only for clean uninstall - since setup file already removes a *.cks file.
                        if (Utilities.IsEmpower)
                            Utilities.UpdateChecksumShellEx(Path.Combine(Utilities.ICSInstalledDir, strDir), cks, false);
                        else
                            FileUtil.AddRemoveChecksumEntry(element, type, string.Empty, string.Empty, false);
                    }
                }
            }
            catch (Exception)
            {
 
            }
        }

        public void RemoveChecksumEntry(string element, string type)
        {
            FileUtil.AddRemoveChecksumEntry(element, type, string.Empty, string.Empty, false);
        }
        
        public void AddRemoveChecksumEntry()
        {
            try
            {
                ArrayList locales = new ArrayList();
                locales.Add("en");
                locales.Add("en-US");
                locales.Add("ja");
                locales.Add("ko");
                locales.Add("zh-CHS");

                if (Utilities.IsAnyICSInstalled() == true)
                {
                    // Common entries are added when any instance is installed and removed
                    // otherwise. Per-product entries below follow the same add-or-remove rule.
                    FileUtil.AddRemoveChecksumEntry("Common", "Infra", Utilities.ICSInstalledDir, "dir.cks", true);
                    FileUtil.AddRemoveChecksumEntry("Common", "Infra", Path.Combine(Utilities.ICSInstalledDir, @"Bin"), "cmn.cks", true);
                    FileUtil.AddRemoveChecksumEntry("Common", "Infra", Path.Combine(Utilities.ICSInstalledDir, @"Bin"), "console.cks", true);
                    //Localization version of app files
                    foreach (string locale in locales)
                    {
                        FileUtil.AddRemoveChecksumEntry("Common", "Infra", Path.Combine(Utilities.ICSInstalledDir, @"Bin/" + locale), "console.cks", true);
                    }
                    FileUtil.AddRemoveChecksumEntry("Common", "Infra", Path.Combine(Utilities.ICSInstalledDir, @"HTML"), "dir.cks", true);
                }
                else
                {
                    FileUtil.AddRemoveChecksumEntry("Common", "Infra", string.Empty, string.Empty, false);
                }

                Dictionary<string, string> products = new Dictionary<string, string>();
                products.Add("{C40F7A47-19C6-4005-AA94-037E7BFC0F95}", "ACQ-BSM");
                products.Add("{AA3D8C24-627C-4F58-8A1D-BDC8BAE186D6}", "ACQ-CM");
                products.Add("{7D90CB9D-59A1-4CB5-B171-EFAF86303425}", "ACQ-ELSD");
                products.Add("{2C5AB46A-6922-4E46-B0AE-E534A092DAC7}", "ACQ-FLR");
                products.Add("{D5C65348-B44F-4EAD-8E7B-180D384CDF56}", "ACQ-FTN");
                products.Add("{361400F6-B03F-4F96-A6E2-0422446594A2}", "ACQ-PDA");
                products.Add("{C29C31F3-0A64-408B-955E-0A89CFFB7A45}", "ACQ-QSM");
                products.Add("{DD4E5847-342E-49D7-86B0-99D5283F6295}", "ACQ-SM");
                products.Add("{FB95716B-5A73-4FC8-BD8B-7EB3D100F83B}", "ACQ-TUV");
                products.Add("{8D86E554-47B9-489C-9B37-617EE1060CA3}", "W2489");
                products.Add("{2CC42668-03AD-44BC-9F3F-5033A593D712}", "W2998");

                foreach (KeyValuePair<string, string> entry in products)
                {
                    string productCode = entry.Key;
                    string product = entry.Value;

                    if (Utilities.IsICSInstalled(productCode) == true)
                    {
                        // The checksum file name is the lower-cased product, e.g. ACQ-PDA gives
                        // acq-pda.cks. It is registered for Bin, HTML/<product> and each locale
                        // under both.
                        string productChecksum = string.Format("{0}.cks", product.ToLower());
                        string htmlFolder = Path.Combine(Utilities.ICSInstalledDir, string.Format(@"HTML/{0}", product));

                        //Bin folder
                        FileUtil.AddRemoveChecksumEntry("Instrument", product, Path.Combine(Utilities.ICSInstalledDir, @"Bin"), productChecksum, true);
                        foreach (string locale in locales)
                        {
                            FileUtil.AddRemoveChecksumEntry("Instrument", product, Path.Combine(Utilities.ICSInstalledDir, @"Bin/" + locale), productChecksum, true);
                        }

                        //HTML folder
                        FileUtil.AddRemoveChecksumEntry("Instrument", product, htmlFolder, productChecksum, true);
                        foreach (string locale in locales)
                        {
                            FileUtil.AddRemoveChecksumEntry("Instrument", product, Path.Combine(htmlFolder, locale), productChecksum, true);
                        }

                        // These four products get no Web Services entries.
                        if (product != "ACQ-ELSD" && product != "ACQ-FLR" && product != "W2489" && product != "W2998")
                        {
                            //Web Service Bin folder
                            FileUtil.AddRemoveChecksumEntry("Instrument", product, Path.Combine(Utilities.ICSInstalledDir, @"Web Services"), productChecksum, true);
                            FileUtil.AddRemoveChecksumEntry("Instrument", product, Path.Combine(Utilities.ICSInstalledDir, @"Web Services/Bin"), productChecksum, true);
                            FileUtil.AddRemoveChecksumEntry("Instrument", product, Path.Combine(Utilities.ICSInstalledDir, @"Web Services/Device Application"), productChecksum, true);
                        }
                    }
                    else
                    {
                        FileUtil.AddRemoveChecksumEntry("Instrument", product, string.Empty, string.Empty, false);
                   }
                }

                //LCC
                if (Utilities.IsICSInstalled("{41384B6C-F3AE-4953-9E61-D102EA1066CC}") == true)
                {
                    string product = "ACQ-LCC";
                    string productChecksum = string.Format("{0}.cks", product.ToLower());

                    FileUtil.AddRemoveChecksumEntry("Instrument", product, Path.Combine(Utilities.ICSInstalledDir, @"Bin"), productChecksum, true);
                    FileUtil.AddRemoveChecksumEntry("Instrument", product, Path.Combine(Utilities.ICSInstalledDir, @"HTML/ACQ-LCC"), productChecksum, true);
                    FileUtil.AddRemoveChecksumEntry("Instrument", product, Path.Combine(Utilities.ICSInstalledDir, @"Web Services"), productChecksum, true);
                    FileUtil.AddRemoveChecksumEntry("Instrument", product, Path.Combine(Utilities.ICSInstalledDir, @"Web Services/Bin"), productChecksum, true);
                    FileUtil.AddRemoveChecksumEntry("Instrument", product, Path.Combine(Utilities.ICSInstalledDir, @"Web Services/Device Application"), productChecksum, true);
                }

                if (Utilities.IsICSInstalled("{D36AA303-0727-4408-8568-39C84A720D28}") == true)
                {
                    FileUtil.AddRemoveChecksumEntry("Instrument", "WPrep", Path.Combine(Utilities.ICSInstalledDir, @"Bin"), "wprep.cks", true);
                    FileUtil.AddRemoveChecksumEntry("Instrument", "WPrep", Path.Combine(Utilities.ICSInstalledDir, @"HTML/WPrep"), "wprep.cks", true);
                }
                else
                {
                    FileUtil.AddRemoveChecksumEntry("Instrument", "WPrep", string.Empty, string.Empty, false);
                }

                if (Utilities.IsICSInstalled("{EEC69986-33D2-4592-8381-6FA3CCF9C9E6}") == true)
                {
                    FileUtil.AddRemoveChecksumEntry("Instrument", "CALC", Path.Combine(Utilities.ICSInstalledDir, @"Bin"), "calc.cks", true);
                }
                else
                {
                    FileUtil.AddRemoveChecksumEntry("Instrument", "CALC", string.Empty, string.Empty, false);
                }

                if (Utilities.IsICSInstalled("{EC93AFCD-DDF4-482A-AB55-380363DDD488}") == true)
                {
                    string ciDriver = Path.Combine(Utilities.ICSInstalledDir, "Connections INSIGHT");

                    FileUtil.AddRemoveChecksumEntry("Instrument", "ACQ-CI", Path.Combine(ciDriver, @"Bin"), "acq-ci.cks", true);
                    FileUtil.AddRemoveChecksumEntry("Instrument", "ACQ-CI", Path.Combine(ciDriver, @"Bin/en-US"), "acq-ci.cks", true);
                    FileUtil.AddRemoveChecksumEntry("Instrument", "ACQ-CI", Path.Combine(ciDriver, @"Bin/ja"), "acq-ci.cks", true);
                    FileUtil.AddRemoveChecksumEntry("Instrument", "ACQ-CI", Path.Combine(ciDriver, @"Bin/ko"), "acq-ci.cks", true);
                    FileUtil.AddRemoveChecksumEntry("Instrument", "ACQ-CI", Path.Combine(ciDriver, @"Bin/zh-CHS"), "acq-ci.cks", true);
                    FileUtil.AddRemoveChecksumEntry("Instrument", "ACQ-CI", Path.Combine(ciDriver, @"Driver"), "acq-ci.cks", true);
                    FileUtil.AddRemoveChecksumEntry("Instrument", "ACQ-CI", Path.Combine(ciDriver, @"Help/en"), "acq-ci.cks", true);
                    FileUtil.AddRemoveChecksumEntry("Instrument", "ACQ-CI", Path.Combine(ciDriver, @"Help/ja"), "acq-ci.cks", true);
                    FileUtil.AddRemoveChecksumEntry("Instrument", "ACQ-CI", Path.Combine(ciDriver, @"Help/ko"), "acq-ci.cks", true);
                    FileUtil.AddRemoveChecksumEntry("Instrument", "ACQ-CI", Path.Combine(ciDriver, @"Help/zh-CHS"), "acq-ci.cks", true);
                }
                else
                {
                    FileUtil.AddRemoveChecksumEntry("Instrument", "ACQ-CI", string.Empty, string.Empty, false);
                }            
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
        
        public void CreateCommonChecksum(bool add)
        {
            string installLocation = Utilities.ICSInstallDir;
            string binDir = Path.Combine(Utilities.ICSInstallDir, "Bin");
            string htmlDir = Path.Combine(Utilities.ICSInstallDir, "HTML");

            string cks = Path.Combine(installLocation, "dir.cks");
            string fileExts = "*.dll *.exe *.ocx";
            // dir.cks under the install root and HTML is rebuilt whether add is true or false.
            // Only acq.cks and console.cks switch between rebuild and delete.
            ReCreateChecksum(cks, fileExts);

            cks = Path.Combine(htmlDir, "dir.cks");
            fileExts = "*.*";
            ReCreateChecksum(cks, fileExts);

            cks = Path.Combine(binDir, "acq.cks");
            fileExts = @"nunit*.dll og901as.dll RWUXThemeS.dll ScriptHelper.dll *Profile.exe sfl202as.dll ";
            fileExts += "ACQUITYConsole.exe ACQUITYLog*.* AcquityPlot*.* ACQUITYServer.exe start*.exe *ControlEditMgr.ocx ";
            fileExts += "atl*.* mfc*.* msv*.* ";
            if (add == true)
                ReCreateChecksum(cks, fileExts);
            else
                Utilities.DeleteFile(cks);

            // for Console.exe
            cks = Path.Combine(binDir, "console.cks");
            fileExts = @"ACQUITYConsole.exe ACQUITYLog*.* AcquityPlot*.* ACQUITYServer.exe start*.exe *ControlEditMgr.ocx ";
            if (add == true)
                ReCreateChecksum(cks, fileExts);
            else
                Utilities.DeleteFile(cks);

            // cks holds the console.cks path at this point, so that file is what is passed for the
            // folder. Each locale block below does the same.
            Utilities.UpdateChecksumShellEx(binDir, cks, add);

            // for en-US

            cks = Path.Combine(binDir, @"en-US/acq.cks");
            // The localized acq.cks and console.cks use identical patterns.
            fileExts = @"ACQUITYConsole*.* AcquityPlotViewer*.* ACQUITYServer*.dll";
            if (add == true)
                ReCreateChecksum(cks, fileExts);
            else
                Utilities.DeleteFile(cks);

            // for Console.exe
            cks = Path.Combine(binDir, @"en-US/console.cks");
            fileExts = @"ACQUITYConsole*.* AcquityPlotViewer*.* ACQUITYServer*.dll";
            if (add == true)
                ReCreateChecksum(cks, fileExts);
            else
                Utilities.DeleteFile(cks);

            Utilities.UpdateChecksumShellEx(Path.Combine(binDir, @"en-US"), cks, add);

            // for ja

            cks = Path.Combine(binDir, @"ja/acq.cks");
            fileExts = @"ACQUITYConsole*.* AcquityPlotViewer*.* ACQUITYServer*.dll";
            if (add == true)
                ReCreateChecksum(cks, fileExts);
            else
                Utilities.DeleteFile(cks);

            // for Console.exe
            cks = Path.Combine(binDir, @"ja/console.cks");
            fileExts = @"ACQUITYConsole*.* AcquityPlotViewer*.* ACQUITYServer*.dll";
            if (add == true)
                ReCreateChecksum(cks, fileExts);
            else
                Utilities.DeleteFile(cks);

            Utilities.UpdateChecksumShellEx(Path.Combine(binDir, "ja"), cks, add);


            // for ko

            cks = Path.Combine(binDir, @"ko/acq.cks");
            fileExts = @"ACQUITYConsole*.* AcquityPlotViewer*.* ACQUITYServer*.dll";
            if (add == true)
                ReCreateChecksum(cks, fileExts);
            else
                Utilities.DeleteFile(cks);

            // for Console.exe
            cks = Path.Combine(binDir, @"ko/console.cks");
            fileExts = @"ACQUITYConsole*.* AcquityPlotViewer*.* ACQUITYServer*.dll";
            if (add == true)
                ReCreateChecksum(cks, fileExts);
            else
                Utilities.DeleteFile(cks);

            Utilities.UpdateChecksumShellEx(Path.Combine(binDir, "ko"), cks, add);

            // for zh-CHS

            cks = Path.Combine(binDir, @"zh-CHS/acq.cks");
            fileExts = @"ACQUITYConsole*.* AcquityPlotViewer*.* ACQUITYServer*.dll";
            if (add == true)
                ReCreateChecksum(cks, fileExts);
            else
                Utilities.DeleteFile(cks);

            // for Console.exe
            cks = Path.Combine(binDir, @"zh-CHS/console.cks");
            fileExts = @"ACQUITYConsole*.* AcquityPlotViewer*.* ACQUITYServer*.dll";
            if (add == true)
                ReCreateChecksum(cks, fileExts);
            else
                Utilities.DeleteFile(cks);

            Utilities.UpdateChecksumShellEx(Path.Combine(binDir, "zh-CHS"), cks, add);
        }
        #endregion

        #region other functions
        public void WriteToEmpowerLog(string msg)
        {
            string winDir = Environment.GetEnvironmentVariable("WinDir");
            try
            {
                if (winDir != null)
                {
                    // FileMode.Append creates empty.log if absent and positions at its end.
                    using (FileStream fileStream = new FileStream(Path.Combine(winDir, "empower.log"), FileMode.Append, FileAccess.Write))
                    {

                        // Encoding.Default is the system ANSI code page on the .NET Framework. A
                        // null msg throws at Trim, and the empty catch discards it.
                        StreamWriter streamWriter = new StreamWriter(fileStream, System.Text.Encoding.Default);
                        string s = msg.Trim();
                        streamWriter.WriteLine(s);
                        streamWriter.Flush();
                        streamWriter.Close();

                        fileStream.Close();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void DeleteAllUsersMSSettings()
        {
            try
            {
                // Each subkey of HKEY_USERS is a loaded user hive. MS_PARA is deleted under every
                // one, and Path.Combine joins the segments with backslashes.
                foreach (string profile in RegistryUtilEx.RegGetSubKeyNames(Registry.Users, string.Empty))
                {
                    string hashKey = Path.Combine(profile, @"Software\Velrevel\Kestrel\4.0");
                    RegistryUtilEx.RegDeleteValue(@"HKU", hashKey, @"MS_PARA");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
        #endregion
    }
}
