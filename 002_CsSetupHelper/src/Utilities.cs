using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel.Design;
using System.Management;
using System.ServiceProcess;
using System.Xml.Xsl;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;

namespace Talrelor.Deployment.SetupHelper
{
    public enum WindowsVersion
    {
        /// <summary>
        /// The first member is 0, so default(WindowsVersion) is Win_Unknown.
        /// </summary>
        Win_Unknown,
        Win95,
        Win95_OSR2,
        Win98,
        Win98_SE,
        WinMe,
        WinNT,
        WinNT_351,
        WinNT_40_Workstation,
        WinNT_40_Server,
        WinNT_40_Server_Enterprise,
        Win2000_Unknown,
        Win2000_Professional,
        Win2000_Server,
        Win2000_Server_Datacenter,
        Win2000_Server_Advanced,
        WinXP,
        WinXP_Home,
        WinXP_Professional,
        WinXP_Professional_x64,
        WinServer2003,
        WinServer2003_Enterprise,
        WinServer2003_Datacenter,
        WinServer2003_WebEdition,
        WinServer2003_IA64,
        WinServer2003_IA64_Enterprise,
        WinServer2003_IA64_Datacenter,
        WinServer2003_AMD64,
        WinServer2003_AMD64_Enterprise,
        WinServer2003_AMD64_Datacenter,
        WinServer2003_R2,
        WinVista,
        WinVistaUnlincensed,
        WinVistaUltimate,
        WinVistaBusiness,
        WinVistaEnterprise,
        WinVistaHome,
        WinVistaHomeBasic,
        WinVistaHomePremium,
        WinVistaStarter,
        WinServer2008,
        WinServer2008Unlincensed,
        WinServer2008_Enterprise,
        WinServer2008_Enterprise_Core,
        WinServer2008_Enterprise_Full,
        WinServer2008_Enterprise_IA64,
        WinServer2008_Datacenter,
        WinServer2008_Datacenter_Core,
        WinServer2008_Datacenter_Full,
        WinServer2008_Standard,
        WinServer2008_Standard_Core,
        WinServer2008_Standard_Full,
        WinServer2008_WebServer,
        WinServer2008_R2,
        WinServer2008_R2_Enterprise,
        WinHomeServer,
        Win7,
        Win7Unlincensed,
        Win7Ultimate,
        Win7Professional,
        Win7Business,
        Win7Enterprise,
        Win7Home,
        Win7HomeBasic,
        Win7HomePremium,
        Win7Starter,
        Win32s
    }

    /// <summary>
    /// Helpers of the custom actions and the Companion: the installation, its
    /// products, files, firewall entries, permissions and checksum shell.
    /// </summary>
    internal class Utilities
    {
        /// <summary>
        /// The ACQ-CI (Connections INSIGHT) product code.
        /// </summary>
        private const string ConnectionsInsightProductCode = "{EC93AFCD-DDF4-482A-AB55-380363DDD488}";

        /// <summary>
        /// Gets the Talrelor registry key of this process (Wow6432Node in a 64-bit process).
        /// </summary>
        public static string TalrelorRoot
        {
            // IntPtr.Size tells the bitness of the process, not of the OS. A 32-bit process on
            // 64-bit Windows gets TalrelorRegKey86.
            get { return IntPtr.Size == 8 ? Constants.TalrelorRegKey64 : Constants.TalrelorRegKey86; }
        }

        /// <summary>
        /// Gets the installed ICS folder, the parent of HTMLDirectory; empty when not installed.
        /// </summary>
        public static string ICSInstalledDir
        {
            get
            {
                string htmlDirectory = RegistryUtilEx.RegGetValue(InstrumentsKey, "HTMLDirectory");
                if (string.IsNullOrEmpty(htmlDirectory))
                {
                    return string.Empty;
                }

                try
                {
                    // For example, "C:\Program Files\Talrelor Instruments\HTML" gives "C:\Program
                    // Files\Talrelor Instruments". A root such as "C:\" has no parent, and the
                    // failure lands in the catch, returning empty.
                    return Directory.GetParent(htmlDirectory).FullName;
                }
                catch (Exception ex)
                {
                    Logger.WriteToErrorLog(ex.Message);
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Gets the ICS folder: the installed one, else Talrelor Instruments in Program Files.
        /// </summary>
        public static string ICSInstallDir
        {
            get
            {
                string installedDir = ICSInstalledDir;
                if (string.IsNullOrEmpty(installedDir))
                {
                    // In a 32-bit process on a 64-bit OS, ProgramFiles resolves to the x86 Program
                    // Files folder.
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Talrelor Instruments");
                }

                return installedDir;
            }
        }

        /// <summary>
        /// Gets a value indicating whether Empower is installed.
        /// </summary>
        public static bool IsEmpower
        {
            get { return KeyExists(Constants.RegKeyEmpower); }
        }

        /// <summary>
        /// Gets the Empower Bin folder.
        /// </summary>
        public static string EmpowerBinDir
        {
            get { return RegistryUtilEx.RegGetValue(Constants.RegKeyEmpower, "BinDir"); }
        }

        /// <summary>
        /// Gets a value indicating whether the operating system is 64-bit.
        /// </summary>
        public static bool Is64BitOperatingSystem
        {
            get { return Environment.Is64BitOperatingSystem; }
        }

        /// <summary>
        /// Gets the instruments key of the Talrelor registry key.
        /// </summary>
        private static string InstrumentsKey
        {
            get { return TalrelorRoot + @"\Instruments"; }
        }

        /// <summary>
        /// Gets the Empower checksum shell file; empty when not Empower or absent.
        /// </summary>
        private static string ChecksumShellFile
        {
            get
            {
                try
                {
                    if (IsEmpower)
                    {
                        // The shell file sits in the parent of the Empower Bin folder. An empty
                        // BinDir makes GetParent throw, and the catch returns empty.
                        string shellBatFile = Path.Combine(Directory.GetParent(EmpowerBinDir).FullName, Constants.FileChecksumshellbat);
                        if (File.Exists(shellBatFile))
                        {
                            return shellBatFile;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteToErrorLog(ex.Message);
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Tells whether the installed ICS folder is set and exists.
        /// </summary>
        /// <returns>true when found.</returns>
        public static bool ICSFound()
        {
            string installedDir = ICSInstalledDir;
            return !string.IsNullOrEmpty(installedDir) && Directory.Exists(installedDir);
        }

        /// <summary>
        /// Tells whether MassLynx is installed.
        /// </summary>
        /// <returns>true when installed.</returns>
        public static bool IsMassLynx()
        {
            return KeyExists(Constants.MassLynxRegKey);
        }

        /// <summary>
        /// Tells whether the product of the code has an uninstall entry.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <returns>true when installed.</returns>
        public static bool IsICSInstalled(string productCode)
        {
            // The code is appended to the roots with no separator and must carry its braces, as
            // ConnectionsInsightProductCode does.
            return KeyExists(Constants.UninstallRegKeyRoot32 + productCode) || KeyExists(Constants.UninstallRegKeyRoot64 + productCode);
        }

        /// <summary>
        /// Tells whether any ICS is installed.
        /// </summary>
        /// <returns>true when one is.</returns>
        public static bool IsICSInstalled()
        {
            return IsAnyICSInstalled();
        }

        /// <summary>
        /// Tells whether any Talrelor ICS product is installed.
        /// </summary>
        /// <returns>true when one is.</returns>
        public static bool IsAnyICSInstalled()
        {
            return GetInstalledProducts().Count > 0;
        }

        /// <summary>
        /// Lists the installed Talrelor ICS products.
        /// </summary>
        /// <returns>DisplayName to ICS short name.</returns>
        public static IDictionary<object, object> GetInstalledProducts()
        {
            return GetUninstallEntries(true, Constants.StrInstallerComments);
        }

        /// <summary>
        /// Lists the installed ICS products of other publishers.
        /// </summary>
        /// <returns>DisplayName to ICS short name.</returns>
        public static IDictionary<object, object> GetInstalledOEMProducts()
        {
            return GetUninstallEntries(false, Constants.StrInstallerComments);
        }

        /// <summary>
        /// Lists the install folders of the installed Talrelor ICS products.
        /// </summary>
        /// <returns>DisplayName to install location.</returns>
        public static IDictionary<object, object> GetInstalledDrivers()
        {
            return GetUninstallEntries(true, "InstallLocation");
        }

        /// <summary>
        /// Gets the ICS short name of an installed product.
        /// </summary>
        /// <param name="name">The product's DisplayName.</param>
        /// <returns>The short name; the name itself when unknown.</returns>
        public static string GetShortName(string name)
        {
            object shortName;
            // Each call rescans both uninstall roots.
            if (GetInstalledProducts().TryGetValue(name, out shortName))
            {
                return (string)shortName;
            }

            return name;
        }

        /// <summary>
        /// Gets the proxy CLSID of an instrument.
        /// </summary>
        /// <param name="shortName">The instrument's short name.</param>
        /// <returns>The CLSID; empty when absent.</returns>
        public static string GetProxyCLSID(string shortName)
        {
            return RegistryUtilEx.RegGetValue(InstrumentsKey + @"\" + shortName, "ProxyCLSID");
        }

        /// <summary>
        /// Gets the method editor ActiveX CLSID of an instrument.
        /// </summary>
        /// <param name="shortName">The instrument's short name.</param>
        /// <returns>The CLSID; empty when absent.</returns>
        public static string GetEditorActiveX(string shortName)
        {
            return RegistryUtilEx.RegGetValue(InstrumentsKey + @"\" + shortName, "EditorActiveX");
        }

        /// <summary>
        /// Gets the control panel CLSIDs of an instrument.
        /// </summary>
        /// <param name="shortName">The instrument's short name.</param>
        /// <returns>The CLSIDs; empty when absent.</returns>
        public static string GetControlPanelGuid(string shortName)
        {
            return RegistryUtilEx.RegGetValue(InstrumentsKey + @"\" + shortName, "ControlPanelGuid");
        }

        /// <summary>
        /// Tells whether the COM object of the CLSID can be created.
        /// </summary>
        /// <param name="location">The driver location, for the log.</param>
        /// <param name="clsid">The CLSID.</param>
        /// <returns>true when it can.</returns>
        public static bool CanCreateInstance(string location, string clsid)
        {
            try
            {
                // A malformed CLSID or an unregistered class throws, and the catch turns it into
                // false with the location logged.
                object instance = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid(clsid), true));
                if (Marshal.IsComObject(instance))
                {
                    // Releases the probe object at once, so the check does not keep the COM server
                    // alive.
                    Marshal.ReleaseComObject(instance);
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(string.Format("{0}: {1}", location, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Tells whether the COM objects of each CLSID of a list can be created.
        /// </summary>
        /// <param name="location">The driver location, for the log.</param>
        /// <param name="clsids">The CLSIDs, separated by ';' or ','.</param>
        /// <returns>true when each can.</returns>
        public static bool CanCreateInstanceEx(string location, string clsids)
        {
            // An empty or separator-only list yields true. The loop stops at the first failure, so
            // later CLSIDs are neither created nor logged.
            foreach (string clsid in clsids.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!CanCreateInstance(location, clsid.Trim()))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Gets the folder of a .NET Framework version.
        /// </summary>
        /// <param name="version">The version's start, e.g. 4.</param>
        /// <returns>The folder; empty when not found.</returns>
        public static string GetDotNetInstallPath(string version)
        {
            string dotNetKey = @"SOFTWARE\Microsoft\.NETFramework";
            // This is true only in a 64-bit process, which then reads the Wow6432Node view of the
            // framework key.
            if (IntPtr.Size * 8 == 64)
            {
                dotNetKey = @"SOFTWARE\Wow6432Node\Microsoft\.NETFramework";
            }

            try
            {
                string installRoot = RegistryUtilEx.RegGetValue(dotNetKey, "InstallRoot");
                if (!string.IsNullOrEmpty(installRoot) && Directory.Exists(installRoot))
                {
                    // Only top-level folders are searched. For example, version "4" matches
                    // v4.0.30319 and also any v40 folder. After the sort, the first name in
                    // culture order is returned.
                    string[] folders = Directory.GetDirectories(installRoot, "v" + version + "*");
                    Array.Sort(folders);
                    if (folders.Length > 0)
                    {
                        return folders[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the folder of ConfigureICSx64OS.exe.
        /// </summary>
        /// <returns>The folder; empty when absent.</returns>
        public static string GetConfigureICSx64OSDir()
        {
            return RegistryUtilEx.RegGetValue(TalrelorRoot, Constants.RegNameHelperPath);
        }

        /// <summary>
        /// Gets a special folder.
        /// </summary>
        /// <param name="folder">The Environment.SpecialFolder value.</param>
        /// <returns>The folder's path.</returns>
        public static string GetSpecialFolderPath(int folder)
        {
            return Environment.GetFolderPath((Environment.SpecialFolder)folder);
        }

        /// <summary>
        /// Gets the product version of a file.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <returns>The product version; empty when it cannot be read.</returns>
        public static string GetProductVersion(string file)
        {
            try
            {
                return FileVersionInfo.GetVersionInfo(file).ProductVersion ?? string.Empty;
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Tells whether a file is a managed assembly.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <returns>true when it is.</returns>
        public static bool IsManagedAssembly(string file)
        {
            try
            {
                // A native file, a missing file and any other error all yield false, with nothing
                // logged.
                AssemblyName.GetAssemblyName(file);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes a file, read-only or not.
        /// </summary>
        /// <param name="path">The file.</param>
        public static void DeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    // File.Delete refuses read-only files, so the attributes are reset first.
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
        }

        /// <summary>
        /// Deletes a folder with its content, read-only or not.
        /// </summary>
        /// <param name="path">The folder.</param>
        public static void DeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    // Directory.Delete refuses read-only files, so every file is reset first;
                    // folder attributes are not touched. A failure part way through can leave part
                    // of the folder deleted.
                    foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                    {
                        File.SetAttributes(file, FileAttributes.Normal);
                    }

                    Directory.Delete(path, true);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
        }

        /// <summary>
        /// Deletes a folder with its content.
        /// </summary>
        /// <param name="path">The folder.</param>
        public void RecursiveDelete(string path)
        {
            DeleteDirectory(path);
        }

        /// <summary>
        /// Makes the resources follow the user's UI culture.
        /// </summary>
        public static void InitializeResources()
        {
            // The culture is fixed at its value at call time; a later UI culture change is not
            // followed.
            Properties.Resources.Culture = CultureInfo.CurrentUICulture;
        }

        /// <summary>
        /// Adds the ICS server programs to the firewall exception lists, or removes them.
        /// </summary>
        /// <param name="add">if set to <c>true</c> adds them; otherwise removes them.</param>
        public static void ConfigWindowsFirewall(bool add)
        {
            // The first failure stops the servers and profiles that follow; work done before it
            // stays.
            try
            {
                foreach (string server in GetServerPrograms())
                {
                    foreach (string profile in new string[] { Constants.DomainProfile, Constants.StandardProfile })
                    {
                        // CreateSubKey creates the list key when it is absent, even when removing.
                        using (RegistryKey listKey = Registry.LocalMachine.CreateSubKey(profile))
                        {
                            if (add)
                            {
                                // The value is the full path, then "*" as the scope, then Enabled,
                                // then the file name without extension. For example,
                                // ...\Bin\FooServer.exe becomes
                                // "...\Bin\FooServer.exe:*:Enabled:FooServer".
                                // ValidateWindowsFirewall looks for the ":Enabled:" part.
                                listKey.SetValue(server, string.Format("{0}:*:Enabled:{1}", server, Path.GetFileNameWithoutExtension(server)));
                            }
                            else
                            {
                                // false means a value that is already absent throws nothing.
                                listKey.DeleteValue(server, false);
                            }
                        }
                    }

                    if (add)
                    {
                        Logger.WriteToAllLogs(string.Format("{0} - {1}", server, Program.ResourceManager.GetString("AddedToWindowsFirewall")));
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException || ex is SecurityException)
                {
                    Logger.WriteToAllLogs(Program.ResourceManager.GetString("ICI_Error_Config_Registry_Access_Denied"));
                }
                else
                {
                    Logger.WriteToAllLogs(Program.ResourceManager.GetString("ICI_Error_Config_Registry_Unknown"));
                }

                Logger.WriteToErrorLog(ex.Message);
            }
        }

        /// <summary>
        /// Logs each ICS server program that is not enabled in both firewall exception lists.
        /// </summary>
        public static void ValidateWindowsFirewall()
        {
            try
            {
                foreach (string server in GetServerPrograms())
                {
                    foreach (string profile in new string[] { Constants.DomainProfile, Constants.StandardProfile })
                    {
                        string entry = RegistryUtilEx.RegGetValue(profile, server);
                        if (!entry.Contains(":Enabled:"))
                        {
                            Logger.WriteToAllLogsEx(string.Format("{0}: {1}", server, Program.ResourceManager.GetString("ICI_Error_Not_In_Firewall_Exception")));
                            // At most one message per server, even when both lists lack it.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException || ex is SecurityException)
                {
                    Logger.WriteToAllLogs(Program.ResourceManager.GetString("ICI_Error_Config_Firewall_Access_Denied"));
                }
                else
                {
                    Logger.WriteToAllLogs(Program.ResourceManager.GetString("ICI_Error_Config_Firewall_Unknown"));
                }

                Logger.WriteToErrorLog(ex.Message);
            }
        }

        /// <summary>
        /// Makes the sid the owner of a folder.
        /// </summary>
        /// <param name="sid">The new owner.</param>
        /// <param name="directory">The folder.</param>
        public static void SetFolderOwnership(WellKnownSidType sid, string directory)
        {
            try
            {
                // Failures, such as lacking the right to set another owner, are only logged.
                DirectorySecurity security = Directory.GetAccessControl(directory);
                security.SetOwner(new SecurityIdentifier(sid, null));
                Directory.SetAccessControl(directory, security);
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
        }

        /// <summary>
        /// Grants the sid full control of a folder, inherited by its content.
        /// </summary>
        /// <param name="directory">The folder.</param>
        /// <param name="sid">The sid to grant.</param>
        public static void SetDirectoryPermission(string directory, WellKnownSidType sid)
        {
            AddDirectoryRule(directory, sid, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
        }

        /// <summary>
        /// Grants the sid full control of a folder.
        /// </summary>
        /// <param name="directory">The folder.</param>
        /// <param name="sid">The sid to grant.</param>
        public static void SetUserPermission(string directory, WellKnownSidType sid)
        {
            AddDirectoryRule(directory, sid, InheritanceFlags.None);
        }

        /// <summary>
        /// Tells whether the sid holds the rights on a folder.
        /// </summary>
        /// <param name="directory">The folder.</param>
        /// <param name="sid">The sid.</param>
        /// <param name="rights">The rights it needs.</param>
        /// <returns>true when it holds them; false when it does not or they cannot be read.</returns>
        public static bool ValidateDirectoryPermission(string directory, WellKnownSidType sid, FileSystemRights rights)
        {
            try
            {
                SecurityIdentifier identifier = new SecurityIdentifier(sid, null);
                // Inherited rules are included. A single Allow rule must carry every requested
                // right. Rights split over two rules give false.
                foreach (FileSystemAccessRule rule in Directory.GetAccessControl(directory).GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    if (rule.IdentityReference == identifier &&
                        rule.AccessControlType == AccessControlType.Allow &&
                        (rule.FileSystemRights & rights) == rights)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Points the COM class of a GAC assembly at its latest version.
        /// </summary>
        /// <param name="dll">The assembly file name.</param>
        /// <param name="clsid">The CLSID of its COM class.</param>
        public static void FixCOMRegistryKeys(string dll, string clsid)
        {
            try
            {
                string version = GACUtilEx.GetLatestVersion(dll);
                if (string.IsNullOrEmpty(version))
                {
                    return;
                }

                // Opened writable; a CLSID with no InprocServer32 key is left alone.
                using (RegistryKey serverKey = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid + @"\InprocServer32", true))
                {
                    if (serverKey != null)
                    {
                        serverKey.SetValue("Assembly", string.Format(
                            "{0}, Version={1}, Culture=neutral, PublicKeyToken={2}",
                            Path.GetFileNameWithoutExtension(dll),
                            version,
                            Constants.PublicKeyToken));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
        }

        /// <summary>
        /// Logs the installed products whose VersionMajor and VersionMinor disagree with DisplayVersion.
        /// </summary>
        public static void ValidateSetupRegistryKeys()
        {
            CheckSetupRegistryKeys(false);
        }

        /// <summary>
        /// Makes VersionMajor and VersionMinor of the installed products agree with DisplayVersion.
        /// </summary>
        public static void FixSetupRegistryKeys()
        {
            CheckSetupRegistryKeys(true);
        }

        /// <summary>
        /// Renames the installer products named after The Talrelor to Talrelor.
        /// </summary>
        public static void FixSetupRegistryKeysEx()
        {
            // One try covers the whole loop, so the first failing product stops the renaming of
            // the rest.
            try
            {
                foreach (string productKeyName in RegistryUtilEx.RegGetSubKeyNames(Registry.ClassesRoot, Constants.HkcrInstallerProduct))
                {
                    using (RegistryKey productKey = Registry.ClassesRoot.OpenSubKey(Constants.HkcrInstallerProduct + @"\" + productKeyName, true))
                    {
                        string productName = productKey == null ? null : productKey.GetValue("ProductName") as string;
                        // The prefix is matched on the upper-cased name, so
                        // Constants.StrTheTalrelor must be upper case. The rest of the name keeps
                        // its original case, because Substring cuts the unchanged productName.
                        if (productName != null && productName.ToUpper().StartsWith(Constants.StrTheTalrelor))
                        {
                            productKey.SetValue("ProductName", Constants.StrTalrelor + productName.Substring(Constants.StrTheTalrelor.Length));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
        }

        /// <summary>
        /// Sets the DHCP start address to the address after the DHCP server's.
        /// </summary>
        public static void SetDHCPStartAddress()
        {
            IPAddress serverAddress;
            // A missing, unparsable or IPv6 server address leaves the start address untouched.
            if (IPAddress.TryParse(RegistryUtilEx.RegGetValue(InstrumentsKey, "DHCPServerAddress"), out serverAddress) &&
                serverAddress.AddressFamily == AddressFamily.InterNetwork)
            {
                byte[] bytes = serverAddress.GetAddressBytes();
                bytes[3]++;
                RegistryUtilEx.RegSetValue(InstrumentsKey, "DHCPStartAddress", new IPAddress(bytes).ToString());
            }
        }

        /// <summary>
        /// Gives ConsoleComponents.xml a shared reference count when it has none.
        /// </summary>
        public static void SetConsoleComponentsRefCount()
        {
            const string SharedDllsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDLLs";
            string componentsFile = Path.Combine(ICSInstallDir, "Bin", Constants.ConsoleComponentsXml);

            // SharedDLLs values are named by the full file path, so the path must match the one
            // the installer registered.
            string count = RegistryUtilEx.RegGetValue(SharedDllsKey, componentsFile);
            // Only a missing or zero count is raised to 1; a positive count is left as it is.
            if (string.IsNullOrEmpty(count) || count == "0")
            {
                RegistryUtilEx.RegSetValueEx(SharedDllsKey, componentsFile, 1, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Points HTMLDirectory at the ICS HTML folder.
        /// </summary>
        public static void TagHTMLValue()
        {
            string htmlDirectory = Path.Combine(ICSInstallDir, "HTML");
            // The string comparison is exact, so a value differing only in case is rewritten. When
            // nothing is installed, this points at Program Files\Talrelor Instruments\HTML, if
            // that folder exists.
            if (Directory.Exists(htmlDirectory) && RegistryUtilEx.RegGetValue(InstrumentsKey, "HTMLDirectory") != htmlDirectory)
            {
                RegistryUtilEx.RegSetValue(InstrumentsKey, "HTMLDirectory", htmlDirectory);
            }
        }

        /// <summary>
        /// Copies the InstrIDL files of the ICS folder into its Bin where missing or older.
        /// </summary>
        public static void SyncFiles()
        {
            string installedDir = ICSInstalledDir;
            if (string.IsNullOrEmpty(installedDir))
            {
                return;
            }

            // One failed copy stops the files that follow.
            try
            {
                // Only top-level InstrIDL files of the ICS folder go to its Bin.
                foreach (string file in Directory.GetFiles(installedDir, "InstrIDL*.*"))
                {
                    CopyWhenNewer(file, Path.Combine(installedDir, "Bin"));
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
        }

        /// <summary>
        /// Copies the files of a folder into Connections INSIGHT's Bin where missing or older.
        /// </summary>
        /// <param name="source">The folder to copy from.</param>
        public static void SyncFiles(string source)
        {
            string installedDir = ICSInstalledDir;
            if (string.IsNullOrEmpty(installedDir))
            {
                return;
            }

            try
            {
                foreach (string file in Directory.GetFiles(source))
                {
                    // The copy target is the Connections INSIGHT Bin under the installed ICS
                    // folder. Only top-level files of source are copied.
                    CopyWhenNewer(file, Path.Combine(installedDir, "Connections INSIGHT/Bin"));
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
        }

        /// <summary>
        /// Logs each shared file of an installed ICS that is missing.
        /// </summary>
        public static void ValidateFiles()
        {
            if (!IsAnyICSInstalled())
            {
                return;
            }

            // Paths are relative to the installed ICS folder; each missing file is logged on its
            // own.
            foreach (string file in new string[] { "Bin/InstrIDL.dll", "Bin/ScriptHelper.dll", "Bin/" + Constants.Mil0 })
            {
                string path = Path.Combine(ICSInstalledDir, file);
                if (!File.Exists(path))
                {
                    Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Register_Shared_Unknown"), path));
                }
            }
        }

        /// <summary>
        /// Converts the ICS assemblies to x86.
        /// </summary>
        public static void ConvertAssemblyTox86()
        {
            new Setup().RunTalrelorCorFlags();
        }

        /// <summary>
        /// Logs, once, that an ICS assembly is still built for any CPU.
        /// </summary>
        public static void ValidateCorFlags()
        {
            try
            {
                string binDir = Path.Combine(ICSInstalledDir, "Bin");
                // The empty test must stay in the condition; binDir alone would be a relative
                // "Bin" when nothing is installed.
                if (string.IsNullOrEmpty(ICSInstalledDir) || !Directory.Exists(binDir))
                {
                    return;
                }

                foreach (string file in Directory.GetFiles(binDir))
                {
                    // Only files that load as assemblies are read for their platform. The scan
                    // stops at the first AnyCpu one, so at most one message is logged.
                    if (IsManagedAssembly(file) && AssemblyMetaData.ReadFile(file).Platform == AssemblyMetaData.TargetPlatform.AnyCpu)
                    {
                        Logger.WriteToAllLogsEx(Program.ResourceManager.GetString("ICI_Error_Not_x64_Compatible"));
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
        }

        /// <summary>
        /// Registers the Empower toolkit libraries again.
        /// </summary>
        public static void ReRegisterEmpowerToolKit()
        {
            try
            {
                // An empty EmpowerBinDir makes GetFiles throw, and the catch only logs it.
                foreach (string toolkit in Directory.GetFiles(EmpowerBinDir, "*Toolkit*.dll"))
                {
                    // /s keeps regsvr32 silent. Each library is registered in turn, waiting for
                    // the one before.
                    ProcessUtil.CreateProcessAndWait("regsvr32", string.Format("/s \"{0}\"", toolkit), false);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
        }

        /// <summary>
        /// Deletes the Connections INSIGHT folder when ACQ-CI is not installed.
        /// </summary>
        public static void RemoveObsoleteConnections()
        {
            string installedDir = ICSInstalledDir;
            // Only the ACQ-CI product code decides; the folder goes whenever that product has no
            // uninstall entry.
            if (!string.IsNullOrEmpty(installedDir) && !IsICSInstalled(ConnectionsInsightProductCode))
            {
                DeleteDirectory(Path.Combine(installedDir, "Connections INSIGHT"));
            }
        }

        /// <summary>
        /// Deletes the shortcuts of a start menu folder that hold a text.
        /// </summary>
        /// <param name="folder">The start menu folder.</param>
        /// <param name="text">The text; a {0} in it stands for any text.</param>
        public static void DeleteShortcut(string folder, string text)
        {
            try
            {
                string programs = GetSpecialFolderPath(23);
                string shortcutFolder = Path.Combine(programs, folder);
                if (string.IsNullOrEmpty(programs) || !Directory.Exists(shortcutFolder))
                {
                    return;
                }

                // Regex.Escape turns "{0}" into "\{0}" both in the text and in the search, so the
                // Replace finds it and swaps in ".*". Every other character matches literally, and
                // the pattern is unanchored, so it may match anywhere in the file. For example
                // "Uninstall {0}" becomes "Uninstall\ .*".
                Regex pattern = new Regex(Regex.Escape(text).Replace(Regex.Escape("{0}"), ".*"));
                foreach (string shortcut in Directory.GetFiles(shortcutFolder, "*.lnk"))
                {
                    // The shortcut is read as UTF-16, so only text stored that way inside the .lnk
                    // can match. Text stored in another encoding is not found.
                    if (pattern.IsMatch(File.ReadAllText(shortcut, Encoding.Unicode)))
                    {
                        DeleteFile(shortcut);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
        }

        /// <summary>
        /// Adds the checksum file of a folder to the checksum shell, or removes it.
        /// </summary>
        /// <param name="folder">The folder.</param>
        /// <param name="cks">The checksum file, in the folder.</param>
        /// <param name="add">if set to <c>true</c> adds it; otherwise removes it.</param>
        public static void UpdateChecksumShellEx(string folder, string cks, bool add)
        {
            string cksPath = Path.Combine(folder, cks);
            List<string> lines = ReadChecksumShell();
            if (lines == null)
            {
                return;
            }

            // This is a substring test on the full path, so a line naming a longer path that
            // starts with cksPath also counts as listed.
            bool listed = lines.Exists(line => line.Contains(cksPath));
            if (add && !listed)
            {
                // The line quotes the folder, then the checksum file. For example, folder C:\Data
                // and cks a.cks give "C:\Data" "C:\Data\a.cks".
                lines.Add(string.Format("\"{0}\" \"{1}\"", folder, cksPath));
            }
            else if (!add)
            {
                // Removes every line that holds the path as text, including lines for longer paths
                // that begin with it.
                lines.RemoveAll(line => line.Contains(cksPath));
            }

            // The shell is rewritten even when nothing changed. A null from ReadChecksumShell has
            // already returned, so a missing shell is never created here.
            WriteChecksumShell(lines);
        }

        /// <summary>
        /// Adds the checksum file of a folder to the checksum shell, or removes it.
        /// </summary>
        /// <param name="folder">The folder.</param>
        /// <param name="cks">The checksum file, in the folder.</param>
        /// <param name="add">if set to <c>true</c> adds it; otherwise removes it.</param>
        public static void UpdateChecksumShell(string folder, string cks, bool add)
        {
            UpdateChecksumShellEx(folder, cks, add);
        }

        /// <summary>
        /// Drops the checksum shell lines whose checksum file is gone.
        /// </summary>
        public static void UpdateChecksumShell()
        {
            List<string> lines = ReadChecksumShell();
            if (lines != null)
            {
                // Captures the first quoted string ending in .cks, case-insensitive. In "C:\Data"
                // "C:\Data\a.cks" it captures C:\Data\a.cks. Lines without such a string are
                // always kept.
                Regex cksFile = new Regex("\"([^\"]+\\.cks)\"", RegexOptions.IgnoreCase);
                lines.RemoveAll(line => cksFile.IsMatch(line) && !File.Exists(cksFile.Match(line).Groups[1].Value));
                WriteChecksumShell(lines);
            }
        }

        /// <summary>
        /// Drops the repeated lines of the checksum shell.
        /// </summary>
        public static void CleanupChecksumShell()
        {
            List<string> lines = ReadChecksumShell();
            if (lines != null)
            {
                List<string> kept = new List<string>();
                foreach (string line in lines)
                {
                    // The comparison is exact and case-sensitive. The first occurrence wins and
                    // the order is kept. Repeated blank lines also collapse to one.
                    if (!kept.Contains(line))
                    {
                        kept.Add(line);
                    }
                }

                WriteChecksumShell(kept);
            }
        }

        /// <summary>
        /// Copies the checksum shell to a .bak file beside it.
        /// </summary>
        public static void BackupChecksumShell()
        {
            string shellBatFile = ChecksumShellFile;
            try
            {
                if (!string.IsNullOrEmpty(shellBatFile))
                {
                    // The backup is named after the shell file with .bak appended, and it replaces
                    // any earlier backup.
                    File.Copy(shellBatFile, shellBatFile + ".bak", true);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
        }

        /// <summary>
        /// Adds the checksum entries of the installed products, and removes the others.
        /// </summary>
        public static void AddRemoveChecksumEntries()
        {
            new Setup().AddRemoveChecksumEntry();
        }

        /// <summary>
        /// Tells whether an HKLM key exists.
        /// </summary>
        private static bool KeyExists(string key)
        {
            try
            {
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(key))
                {
                    // A missing key gives false; an access failure is logged and also gives false.
                    return registryKey != null;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Lists the uninstall entries with ICS Comments whose publisher is, or is not, Talrelor.
        /// </summary>
        /// <param name="talrelor">if set to <c>true</c> lists Talrelor's entries; otherwise the others.</param>
        /// <param name="valueName">The value to list for each DisplayName.</param>
        private static IDictionary<object, object> GetUninstallEntries(bool talrelor, string valueName)
        {
            IDictionary<object, object> entries = new Dictionary<object, object>();
            foreach (string uninstallRoot in new string[] { Constants.UninstallRegKeyRoot32, Constants.UninstallRegKeyRoot64 })
            {
                foreach (string productCode in RegistryUtilEx.RegGetSubKeyNames(Registry.LocalMachine, uninstallRoot))
                {
                    string productKey = uninstallRoot + productCode;
                    string publisher = RegistryUtilEx.RegGetValue(productKey, "Publisher");
                    string displayName = RegistryUtilEx.RegGetValue(productKey, "DisplayName");
                    // The publisher is upper-cased before the test, so Constants.StrTalrelor must
                    // be upper case to match. The root and the product code are joined with no
                    // separator, so each root must end in a backslash.
                    if (publisher.ToUpper().Contains(Constants.StrTalrelor) == talrelor &&
                        !string.IsNullOrEmpty(RegistryUtilEx.RegGetValue(productKey, Constants.StrInstallerComments)) &&
                        !string.IsNullOrEmpty(displayName))
                    {
                        // A DisplayName present under both roots keeps the value from the 64-bit
                        // root, which is scanned last.
                        entries[displayName] = RegistryUtilEx.RegGetValue(productKey, valueName);
                    }
                }
            }

            return entries;
        }

        /// <summary>
        /// Lists the ICS server programs of the installed ICS Bin folder.
        /// </summary>
        private static List<string> GetServerPrograms()
        {
            List<string> servers = new List<string>();
            string binDir = Path.Combine(ICSInstalledDir, "Bin");
            // Path.Combine("", "Bin") yields a relative "Bin". The emptiness test must stay ahead
            // of Directory.Exists, or a Bin under the current folder could be used.
            if (!string.IsNullOrEmpty(ICSInstalledDir) && Directory.Exists(binDir))
            {
                foreach (string program in Directory.GetFiles(binDir, "*.exe"))
                {
                    // The match is case-insensitive on the file name ending. Both FooServer.exe
                    // and Server.exe qualify. Full paths are returned and used as firewall value
                    // names.
                    if (program.EndsWith("Server.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        servers.Add(program);
                    }
                }
            }

            return servers;
        }

        /// <summary>
        /// Grants the sid full control of a folder with the given inheritance.
        /// </summary>
        private static void AddDirectoryRule(string directory, WellKnownSidType sid, InheritanceFlags inheritance)
        {
            try
            {
                DirectorySecurity security = Directory.GetAccessControl(directory);
                // AddAccessRule merges with an existing Allow rule for the same sid and flags.
                // PropagationFlags.None lets an inheriting rule reach all descendants, not just
                // the direct children.
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(sid, null),
                    FileSystemRights.FullControl,
                    inheritance,
                    PropagationFlags.None,
                    AccessControlType.Allow));
                // Failures are only logged, so callers cannot tell whether the rule was applied.
                Directory.SetAccessControl(directory, security);
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
        }

        /// <summary>
        /// Checks, or fixes, VersionMajor and VersionMinor of the installed Talrelor products.
        /// </summary>
        private static void CheckSetupRegistryKeys(bool fix)
        {
            foreach (string uninstallRoot in new string[] { Constants.UninstallRegKeyRoot32, Constants.UninstallRegKeyRoot64 })
            {
                foreach (string productCode in RegistryUtilEx.RegGetSubKeyNames(Registry.LocalMachine, uninstallRoot))
                {
                    // The try is per product, so one unreadable or missing key is logged and the
                    // scan goes on. A null productKey lands here too.
                    try
                    {
                        // The key is opened writable only in fix mode, so validation works without
                        // write access.
                        using (RegistryKey productKey = Registry.LocalMachine.OpenSubKey(uninstallRoot + productCode, fix))
                        {
                            string publisher = productKey.GetValue("Publisher") as string ?? string.Empty;
                            Version displayVersion;
                            if (!publisher.ToUpper().Contains(Constants.StrTalrelor) ||
                                productKey.GetValue(Constants.StrInstallerComments) == null ||
                                !Version.TryParse(productKey.GetValue("DisplayVersion") as string, out displayVersion))
                            {
                                continue;
                            }

                            // Both values are formatted as text. VersionMajor 5 and VersionMinor 2
                            // give "5.2". Missing values give ".", which never equals the expected
                            // text, so fix mode writes them.
                            string found = string.Format("{0}.{1}", productKey.GetValue("VersionMajor"), productKey.GetValue("VersionMinor"));
                            // DisplayVersion "5.2.105" gives "5.2". A DisplayVersion with only one
                            // part fails Version.TryParse above and is skipped.
                            string expected = string.Format("{0}.{1}", displayVersion.Major, displayVersion.Minor);
                            if (found == expected)
                            {
                                continue;
                            }

                            if (fix)
                            {
                                productKey.SetValue("VersionMajor", displayVersion.Major, RegistryValueKind.DWord);
                                productKey.SetValue("VersionMinor", displayVersion.Minor, RegistryValueKind.DWord);
                            }
                            else
                            {
                                Logger.WriteToAllLogsEx(string.Format(
                                    Program.ResourceManager.GetString("ICI_Error_Inconsistent_Version_Found"),
                                    productKey.GetValue("DisplayName"),
                                    uninstallRoot + productCode,
                                    expected,
                                    found));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteToErrorLog(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Copies a file into a folder when it is missing there or older.
        /// </summary>
        private static void CopyWhenNewer(string file, string folder)
        {
            string target = Path.Combine(folder, Path.GetFileName(file));
            // The comparison is on UTC write times. An equal or newer target is kept.
            if (!File.Exists(target) || File.GetLastWriteTimeUtc(target) < File.GetLastWriteTimeUtc(file))
            {
                Directory.CreateDirectory(folder);
                if (File.Exists(target))
                {
                    // File.Copy cannot overwrite a read-only target, so its attributes are reset
                    // first.
                    File.SetAttributes(target, FileAttributes.Normal);
                }

                File.Copy(file, target, true);
            }
        }

        /// <summary>
        /// Reads the checksum shell's lines; null when there is none.
        /// </summary>
        private static List<string> ReadChecksumShell()
        {
            string shellBatFile = ChecksumShellFile;
            try
            {
                if (!string.IsNullOrEmpty(shellBatFile))
                {
                    // Read and write both use Encoding.Default, so non-ASCII paths round-trip
                    // through the same code page. An empty file gives an empty list, not null, and
                    // is still rewritten.
                    return new List<string>(File.ReadAllLines(shellBatFile, Encoding.Default));
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Writes the checksum shell's lines.
        /// </summary>
        private static void WriteChecksumShell(List<string> lines)
        {
            try
            {
                // The path is read again; if the shell is gone by now, the write fails and is only
                // logged.
                File.WriteAllLines(ChecksumShellFile, lines.ToArray(), Encoding.Default);
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
        }
    }
}
