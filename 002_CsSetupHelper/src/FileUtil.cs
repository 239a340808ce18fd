/*
 * Keeps installed XML configuration in step with the assemblies and files that a setup run
 * deploys. One group of methods rewrites version numbers in component XML files. The versions come
 * from an assembly list keyed by DLL file name, from GACUtilEx lookups in the global assembly
 * cache, or from the product version of a console executable beside the file. Another group adds,
 * rewrites or removes binding redirects in machine.config, and the Validate methods only compare
 * values and log. The instance members collect flash files into FirmwareList before copying the
 * selected ones into the install folder.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Configuration;
using Microsoft.Win32;
using System.Diagnostics;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Xml.XPath;
using System.Linq;

namespace Talrelor.Deployment.SetupHelper
{
    /// <summary>
    /// Almost every member is static and works straight on files on disk, loading and saving an
    /// XmlDocument per call. The exceptions are the firmware methods and FirmwareList, which share
    /// per-instance state, so the list they fill must be used through one instance.
    /// </summary>
    public class FileUtil
    {
        /// <summary>
        /// Updates the component file in place from the global assembly cache and the console
        /// executable beside it. Any exception anywhere makes it return false before Save is
        /// reached, so the file is then left exactly as it was on disk.
        /// </summary>
        public static bool UpdateComponentVersion(string xmlFile)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(xmlFile);

                //Load private assemblies
                foreach (XmlNode commonFormsNode in xmlDoc.SelectNodes(@"//CommonForms"))
                {
                    // Each child node of a CommonForms element must have Version and Module
                    // children. A comment node or an entry without them makes SelectSingleNode
                    // return null, the next dereference throws, and the whole update fails with
                    // false.
                    foreach (XmlNode item in commonFormsNode.ChildNodes)
                    {
                        Version formVersion = new Version(item.SelectSingleNode("Version").InnerText);
                        string module = item.SelectSingleNode("Module").InnerText;
                        // The lookup name is the module text plus an upper-case ".DLL" suffix. The
                        // Version constructor throws on a null or empty result, so a module that
                        // GACUtilEx cannot find ends the whole method with false.
                        Version finalVersion = new Version(GACUtilEx.GetLatestVersion(string.Format("{0}.DLL", module)));
                        item.SelectSingleNode("Version").InnerText = finalVersion.ToString();
                    }

                }

                //Load common assemblies
                foreach (XmlNode commonFormsNode in xmlDoc.SelectNodes(@"//System"))
                {
                    foreach (XmlNode item in commonFormsNode.ChildNodes)
                    {
                        Version formVersion = new Version(item.SelectSingleNode("Version").InnerText);
                        string module = item.SelectSingleNode("Module").InnerText;
                        Version finalVersion = new Version(GACUtilEx.GetLatestVersion(string.Format("{0}.DLL", module)));
                        item.SelectSingleNode("Version").InnerText = finalVersion.ToString();
                    }
                }

                // Get version of console forms.
                XmlNode systemForm = xmlDoc.SelectSingleNode(@"//SystemForm");
                // The console executable is looked up in the same directory as the XML file. If it
                // is missing, GetVersionInfo throws FileNotFoundException, which also ends in
                // false with nothing saved.
                FileVersionInfo consoleVersion = FileVersionInfo.GetVersionInfo(Path.Combine(Path.GetDirectoryName(xmlFile), "ACQUITYConsole.exe"));
                Version systemFormVersion = new Version(string.Format("{0}.{1}.0.0", consoleVersion.ProductMajorPart, consoleVersion.ProductMinorPart));
                Version oldSystemFormVersion = new Version(systemForm.SelectSingleNode("Version").InnerText);

                systemForm.SelectSingleNode("Version").InnerText = systemFormVersion.ToString();

                //Update MediaLabel
                string productVersion = string.Format("ACQUITY {0}.{1}", consoleVersion.ProductMajorPart, consoleVersion.ProductMinorPart);
                // The media label is a fixed prefix followed by "major.minor" with no padding.
                // With parts 5 and 1 it ends in "5.1". If no MediaLabel node exists, the
                // dereference throws and the method returns false.
                xmlDoc.SelectSingleNode("//MediaLabel").InnerText = productVersion;

                // Save runs only once all the steps above have succeeded, so a partial update is
                // never written by this method.
                xmlDoc.Save(xmlFile);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A more tolerant variant of UpdateComponentVersion. It takes versions from
        /// Setup.PopulateAssemblyList instead of the cache, adds an AMT entry when one is missing,
        /// and wraps the console-dependent steps in their own try blocks so that one failing step
        /// does not stop the save.
        /// </summary>
        public static bool UpdateComponentVersionEx(string xmlFile)
        {
            // The list is built outside the try block, so an exception from PopulateAssemblyList
            // reaches the caller instead of being logged here. Its keys are looked up as
            // "<Module>.dll" with a lower-case extension.
            Hashtable assemblyList = Setup.PopulateAssemblyList();

            try
            {
                // The read-only flag is cleared first so that the final Save can overwrite the
                // file. A missing or locked file throws here and is reported through the outer
                // catch.
                File.SetAttributes(xmlFile, FileAttributes.Normal);
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(xmlFile);

                XmlNodeList commonFormsNodeList = xmlDoc.SelectNodes(@"//CommonForms");

                // AMT Forms
                Boolean isAMTInstalled = false;

                //Load private assemblies
                foreach (XmlNode commonFormsNode in commonFormsNodeList)
                {
                    foreach (XmlNode item in commonFormsNode.ChildNodes)
                    {
                        Version formVersion = new Version(item.SelectSingleNode("Version").InnerText);
                        string module = item.SelectSingleNode("Module").InnerText;

                        if (assemblyList.Contains(string.Format("{0}.dll", module)))
                        {
                            Version newVersion = new Version(assemblyList[string.Format("{0}.dll", module)].ToString());
                            item.SelectSingleNode("Version").InnerText = newVersion.ToString();
                        }

                        // Detection goes by the element name of the child, not by its Module text.
                        // Any child named AMT under any CommonForms node counts, even if its
                        // version is out of date.
                        if (item.Name == "AMT")
                        {
                            isAMTInstalled = true;
                        }
                    }
                }

                // The AMT entry is built only when none was found. Its version comes from the
                // console executable, not from the assembly list.
                if (!isAMTInstalled)
                {
                    try
                    {
                        XmlNode systemForm = xmlDoc.SelectSingleNode(@"//SystemForm");
                        string acquityConsoleExePath = Path.Combine(Path.GetDirectoryName(xmlFile), "ACQUITYConsole.exe");
                        // When the executable is absent, nothing is added and nothing is logged.
                        // Exceptions inside this block are logged by the catch below and then the
                        // method continues with the System section.
                        if (File.Exists(acquityConsoleExePath))
                        {
                            FileVersionInfo amtConsoleVersion = FileVersionInfo.GetVersionInfo(acquityConsoleExePath);
                            Version amtFormVersion = new Version(string.Format("{0}.{1}.0.0", amtConsoleVersion.ProductMajorPart, amtConsoleVersion.ProductMinorPart));

                            // The new element gets five children in a fixed order: Module,
                            // Version, PublicKeyToken, Class and TreeOrder. This mirrors the
                            // layout the update loops above read from existing entries.
                            XmlElement amt = xmlDoc.CreateElement("AMT");

                            XmlElement module = xmlDoc.CreateElement("Module");
                            module.InnerText = "Talrelor.ACQUITY.AutoMethodTransition";
                            amt.AppendChild(module);

                            XmlElement version = xmlDoc.CreateElement("Version");
                            version.InnerText = amtFormVersion.ToString();
                            amt.AppendChild(version);

                            XmlElement publicKeyToken = xmlDoc.CreateElement("PublicKeyToken");
                            // The same fixed token string is written into machine.config redirects
                            // by the methods further down.
                            publicKeyToken.InnerText = "6c13fd0b3604de03";
                            amt.AppendChild(publicKeyToken);

                            XmlElement classNode = xmlDoc.CreateElement("Class");
                            classNode.InnerText = "Talrelor.ACQUITY.AMTFormManager";
                            amt.AppendChild(classNode);

                            XmlElement treeOrder = xmlDoc.CreateElement("TreeOrder");
                            // The tree order is a literal value and is not worked out from the
                            // existing entries.
                            treeOrder.InnerText = "6";
                            amt.AppendChild(treeOrder);

                            XmlNode commonFormsNode = xmlDoc.SelectSingleNode(@"//CommonForms");
                            if (commonFormsNode != null)
                            {
                                // Inserting after LastChild appends at the end. If CommonForms has
                                // no children, LastChild is null and InsertAfter puts the node at
                                // the start, which in that case is the same position. If no
                                // CommonForms node exists, the built element is dropped.
                                commonFormsNode.InsertAfter(amt, commonFormsNode.LastChild);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A FileNotFoundException is logged with the name of the missing file. Any
                        // other error is logged against the XML path. Neither stops the method.
                        if (ex is FileNotFoundException)
                        {
                            FileNotFoundException e = ex as FileNotFoundException;
                            Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Config_Components_File_Not_Found"), e.FileName));
                            Logger.WriteToErrorLog(e.Message);
                        }
                        else
                        {
                            Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Config_Components_Unknown"), xmlFile));
                            Logger.WriteToErrorLog(ex.Message);
                        }
                    }
                }

                //Load common assemblies
                foreach (XmlNode commonFormsNode in xmlDoc.SelectNodes(@"//System"))
                {
                    foreach (XmlNode item in commonFormsNode.ChildNodes)
                    {
                        Version formVersion = new Version(item.SelectSingleNode("Version").InnerText);
                        string module = item.SelectSingleNode("Module").InnerText;

                        // System entries follow the same rule as CommonForms: only modules present
                        // in the assembly list are rewritten. Missing Version or Module children
                        // throw to the outer catch, and then nothing is saved.
                        if (assemblyList.Contains(string.Format("{0}.dll", module)))
                        {
                            Version newVersion = new Version(assemblyList[string.Format("{0}.dll", module)].ToString());
                            item.SelectSingleNode("Version").InnerText = newVersion.ToString();
                        }
                    }
                }

                // Both values stay null unless the executable is found. The MediaLabel and
                // VersionString steps below test consoleVersion, so they do nothing when the
                // executable is absent.
                FileVersionInfo consoleVersion = null;
                Version systemFormVersion = null;

                try
                {
                    XmlNode systemForm = xmlDoc.SelectSingleNode(@"//SystemForm");
                    string acquityConsoleExePath = Path.Combine(Path.GetDirectoryName(xmlFile), "ACQUITYConsole.exe");
                    // The executable is read a second time here, independently of the AMT block
                    // above, because that block runs only when no AMT entry exists.
                    if (File.Exists(acquityConsoleExePath))
                    {
                        consoleVersion = FileVersionInfo.GetVersionInfo(acquityConsoleExePath);
                        systemFormVersion = new Version(string.Format("{0}.{1}.0.0", consoleVersion.ProductMajorPart, consoleVersion.ProductMinorPart));
                        Version oldSystemFormVersion = new Version(systemForm.SelectSingleNode("Version").InnerText);

                        systemForm.SelectSingleNode("Version").InnerText = systemFormVersion.ToString();
                    }
                }
                catch (Exception ex)
                {
                    if (ex is FileNotFoundException)
                    {
                        FileNotFoundException e = ex as FileNotFoundException;
                        Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Config_Components_File_Not_Found"), e.FileName));
                        Logger.WriteToErrorLog(e.Message);
                    }
                    else
                    {
                        Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Config_Components_Unknown"), xmlFile));
                        Logger.WriteToErrorLog(ex.Message);
                    }
                }

                try
                {
                    // Each remaining step has its own try block, so a missing MediaLabel node is
                    // logged but does not stop VersionString or the save.
                    if (consoleVersion != null)
                    {
                        //Update MediaLabel
                        string productVersion = string.Format("ACQUITY {0}.{1}", consoleVersion.ProductMajorPart, consoleVersion.ProductMinorPart);
                        xmlDoc.SelectSingleNode("//MediaLabel").InnerText = productVersion;
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Config_Components_Unknown"), xmlFile));
                    Logger.WriteToErrorLog(ex.Message);
                }

                try
                {
                    if (consoleVersion != null)
                    {
                        //Update VersionString
                        string productVersion = consoleVersion.ProductVersion;
                        // VersionString gets the full ProductVersion text of the executable, not
                        // the padded major.minor form. So it can hold more parts or extra text
                        // than the SystemForm version.
                        xmlDoc.SelectSingleNode("//VersionString").InnerText = productVersion;
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Config_Components_Unknown"), xmlFile));
                    Logger.WriteToErrorLog(ex.Message);
                }

                // Save is reached whenever the read, the AMT step and the two update loops have
                // not thrown. Failures in the guarded steps still leave their changes out, but
                // everything else is written.
                xmlDoc.Save(xmlFile);
            }
            catch (Exception ex)
            {
                // IOException covers FileNotFoundException and DirectoryNotFoundException as well.
                // So a missing XML file is reported with the same access-denied message as a
                // locked or read-only one.
                if (ex is UnauthorizedAccessException)
                {
                    UnauthorizedAccessException e = ex as UnauthorizedAccessException;
                    Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Config_Components_Access_Denied"), xmlFile));
                    Logger.WriteToErrorLog(e.Message);
                }
                else if (ex is IOException)
                {
                    IOException e = ex as IOException;
                    Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Config_Components_Access_Denied"), xmlFile));
                    Logger.WriteToErrorLog(e.Message);
                }                
                else
                {
                    Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Config_Components_Unknown"), xmlFile));
                    Logger.WriteToErrorLog(ex.Message);
                }
            }
            // This is the only return statement, so the result is true even after a logged
            // failure. Callers must check the logs to learn of errors.
            return true;
        }

        /// <summary>
        /// Same flow as UpdateComponentVersionEx, but for a named components file under Bin in the
        /// install directory, with a caller-supplied version list. Every node access is
        /// null-checked, so missing Version, Module, SystemForm or MediaLabel nodes are skipped
        /// instead of throwing.
        /// </summary>
        public static bool UpdateConsoleComponentVersion(Hashtable updatedList, string componentsXml)
        {
            // The file name is joined with forward slashes, for example componentsXml
            // "Console.xml" gives "<install dir>/Bin/Console.xml". Windows file APIs accept the
            // mixed separators.
            string filePath = string.Format("{0}/Bin/{1}", Utilities.ICSInstallDir, componentsXml);

            try
            {
                File.SetAttributes(filePath, FileAttributes.Normal);
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(filePath);

                XmlNodeList nodeList = xmlDoc.SelectNodes(@"//CommonForms");

                //Load private assemblies
                if (nodeList != null)
                {
                    foreach (XmlNode commonFormsNode in nodeList)
                    {
                        foreach (XmlNode item in commonFormsNode.ChildNodes)
                        {
                            XmlNode formVersionNode = item.SelectSingleNode("Version");
                            if (formVersionNode != null)
                            {
                                Version formVersion = new Version(formVersionNode.InnerText);
                            }

                            XmlNode moduleNode = item.SelectSingleNode("Module");
                            if (moduleNode != null)
                            {
                                string module = moduleNode.InnerText;
                                // A module is rewritten only when "<Module>.dll" is a key of
                                // updatedList. Its value is parsed with Version, so a value that
                                // cannot be parsed throws to the outer catch and nothing is saved.
                                if (updatedList.Contains(String.Format("{0}.dll", module)))
                                {
                                    Version newVersion = new Version(updatedList[String.Format("{0}.dll", module)].ToString());
                                    XmlNode versionNode = item.SelectSingleNode("Version");
                                    if (versionNode != null)
                                    {
                                        versionNode.InnerText = newVersion.ToString();
                                    }
                                }
                            }
                        }
                    }
                }

                //Load common assemblies
                nodeList = xmlDoc.SelectNodes(@"//System");
                if (nodeList != null)
                {
                    foreach (XmlNode commonFormsNode in nodeList)
                    {
                        foreach (XmlNode item in commonFormsNode.ChildNodes)
                        {
                            XmlNode formVersionNode = item.SelectSingleNode("Version");
                            if (formVersionNode != null)
                            {
                                Version formVersion = new Version(formVersionNode.InnerText);
                            }

                            XmlNode moduleNode = item.SelectSingleNode("Module");
                            if (moduleNode != null)
                            {
                                string module = moduleNode.InnerText;
                                if (updatedList.Contains(String.Format("{0}.dll", module)))
                                {
                                    Version newVersion = new Version(updatedList[String.Format("{0}.dll", module)].ToString());
                                    XmlNode nodeVersion = item.SelectSingleNode("Version");
                                    if (nodeVersion != null)
                                    {
                                        nodeVersion.InnerText = newVersion.ToString();
                                    }
                                }
                            }
                        }
                    }
                }

                FileVersionInfo consoleVersion = null;

                try
                {
                    XmlNode systemForm = xmlDoc.SelectSingleNode(@"//SystemForm");
                    // The version source is a different executable from the one used by
                    // UpdateComponentVersionEx, taken from the same Bin directory as the
                    // components file.
                    string consoleClientExePath = Path.Combine(Path.GetDirectoryName(filePath), "Talrelor.Console.Client.exe");
                    if (File.Exists(consoleClientExePath))
                    {
                        consoleVersion = FileVersionInfo.GetVersionInfo(consoleClientExePath);
                        Version systemFormVersion = new Version(string.Format("{0}.{1}.0.0", consoleVersion.ProductMajorPart, consoleVersion.ProductMinorPart));
                        if (systemForm != null)
                        {
                            XmlNode systemFormVersionNode = systemForm.SelectSingleNode("Version");
                            if (systemFormVersionNode != null)
                            {
                                Version oldSystemFormVersion = new Version(systemFormVersionNode.InnerText);
                            }

                            XmlNode nodeVersion = systemForm.SelectSingleNode("Version");
                            if (nodeVersion != null)
                            {
                                nodeVersion.InnerText = systemFormVersion.ToString();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (ex is FileNotFoundException)
                    {
                        FileNotFoundException e = ex as FileNotFoundException;
                        Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Config_Components_File_Not_Found_Ex"), filePath, e.Message));
                        Logger.WriteToErrorLog(e.Message);
                    }
                    else
                    {
                        Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Config_Components_Unknown"), filePath));
                        Logger.WriteToErrorLog(ex.Message);
                    }
                }

                try
                {
                    if (consoleVersion != null)
                    {
                        //Update MediaLabel
                        string productVersion = string.Format("Console {0}.{1}", consoleVersion.ProductMajorPart, consoleVersion.ProductMinorPart);
                        XmlNode mediaLabelNode = xmlDoc.SelectSingleNode("//MediaLabel");
                        if (mediaLabelNode != null)
                        {
                            mediaLabelNode.InnerText = productVersion;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Config_Components_Unknown"), filePath));
                    Logger.WriteToErrorLog(ex.Message);
                }
                    // VersionString
                try
                {
                    if (consoleVersion != null)
                    {
                        //Update VersionString
                        string productVersion = consoleVersion.ProductVersion;
                        // Unlike the steps above, VersionString is not null-checked. A file
                        // without that node throws here, which is logged by the catch below before
                        // the save goes ahead.
                        xmlDoc.SelectSingleNode("//VersionString").InnerText = productVersion;
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Config_Components_Unknown"), filePath));
                    Logger.WriteToErrorLog(ex.Message);
                }

                // Saving happens after the guarded steps whatever their outcome. Only a failure in
                // loading, in the two update loops or in Save itself skips it.
                xmlDoc.Save(filePath);
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException)
                {
                    UnauthorizedAccessException e = ex as UnauthorizedAccessException;
                    Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Config_Components_Access_Denied"), filePath));
                    Logger.WriteToErrorLog(e.Message);
                }
                else if (ex is IOException)
                {
                    IOException e = ex as IOException;
                    Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Config_Components_Access_Denied"), filePath));
                    Logger.WriteToErrorLog(e.Message);
                }
                else
                {
                    Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Config_Components_Unknown"), filePath));
                    Logger.WriteToErrorLog(ex.Message);
                }
            }
            // The result is true on every path. Failures show up only in the logs.
            return true;
        }

        /// <summary>
        /// Sets one binding redirect in machine.config to the newest version of the named assembly
        /// found in the global assembly cache. It rewrites an existing entry or appends a new
        /// dependentAssembly block, and returns false on any exception.
        /// </summary>
        public static bool UpdateMachineConfig(string assembly)
        {
            bool isSuccessful = true;

            try
            {
                // The assembly name is given without an extension, and ".DLL" is appended for the
                // cache lookup. The result may be empty. That case matters only in the add branch
                // below, because the update branch parses it at once.
                string assemblyVersion = GACUtilEx.GetLatestVersion(string.Format("{0}.DLL", assembly));

                //Logic code to open machine.config
                Configuration config = ConfigurationManager.OpenMachineConfiguration();
                ConfigurationSection runtimeSection = ConfigurationManager.OpenMappedMachineConfiguration(new ConfigurationFileMap(config.FilePath)).Sections["runtime"];

                // machine.config can be read-only, so the flag is cleared before the document is
                // loaded and later saved.
                File.SetAttributes(config.FilePath, FileAttributes.Normal);

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(config.FilePath);

                System.Xml.XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                // Binding redirect elements live in this XML namespace, so XPath must use a prefix
                // bound to it. An unprefixed name such as "//assemblyIdentity" would match
                // nothing.
                nsmgr.AddNamespace("def", "urn:schemas-microsoft-com:asm.v1");

                // The query selects the element that contains the matching assemblyIdentity,
                // normally a dependentAssembly. For assembly "Foo" this is
                // "//def:assemblyIdentity[@name='Foo']/parent::*". Only the first match in
                // document order is handled.
                string xpath = string.Format("//def:assemblyIdentity[@name='{0}']/parent::*", assembly);
                XmlNode parentNode = xmlDoc.SelectSingleNode(xpath, nsmgr);

                if (parentNode != null)
                {
                    // The last child of that element is taken to be the bindingRedirect. If it has
                    // no newVersion attribute, the dereference throws and the method returns
                    // false.
                    Version prevVersion = new Version(parentNode.LastChild.Attributes["newVersion"].Value);
                    Version newVersion = new Version(assemblyVersion);

                    if (newVersion.CompareTo(prevVersion) != 0)
                    {
                        string oldVersion = "1.0.0.0-" + newVersion.ToString();

                        parentNode.LastChild.Attributes["oldVersion"].Value = oldVersion;
                        parentNode.LastChild.Attributes["newVersion"].Value = newVersion.ToString();
                        xmlDoc.Save(config.FilePath);
                    }
                }

                else if (!string.IsNullOrEmpty(assemblyVersion))
                {
                    // A new block is added only when no redirect exists for the assembly and the
                    // cache returned a version. With an empty version nothing is written and the
                    // result stays true.
                    Version newVersion = new Version(assemblyVersion);
                    string oldVersion = string.Format("1.0.0.0-{0:S}", newVersion.ToString());

                    // Creating the elements with the namespace URI keeps them in the same
                    // namespace as the existing redirects, so the def-prefixed queries here and in
                    // the other methods find them later.
                    XmlElement dependentAssembly = xmlDoc.CreateElement("dependentAssembly", @"urn:schemas-microsoft-com:asm.v1");
                    XmlElement assemblyIdentity = xmlDoc.CreateElement("assemblyIdentity", @"urn:schemas-microsoft-com:asm.v1");
                    assemblyIdentity.SetAttribute("name", assembly);
                    assemblyIdentity.SetAttribute("publicKeyToken", "6c13fd0b3604de03");
                    dependentAssembly.AppendChild(assemblyIdentity);

                    XmlElement bindingRedirect = xmlDoc.CreateElement("bindingRedirect", @"urn:schemas-microsoft-com:asm.v1");
                    bindingRedirect.SetAttribute("oldVersion", oldVersion);
                    bindingRedirect.SetAttribute("newVersion", newVersion.ToString());
                    dependentAssembly.AppendChild(bindingRedirect);

                    // The new block goes into the first assemblyBinding element in the file, after
                    // its last child.
                    XmlNode assemblyBinding = xmlDoc.SelectSingleNode("//def:assemblyBinding", nsmgr);
                    if (assemblyBinding != null)
                    {
                        assemblyBinding.InsertAfter(dependentAssembly, assemblyBinding.LastChild);
                    }
                    else
                    {
                        XmlElement newAssemblyBinding = xmlDoc.CreateElement("assemblyBinding", @"urn:schemas-microsoft-com:asm.v1");

                        XmlNode runtimeNode = xmlDoc.SelectSingleNode("//runtime");
                        // When no assemblyBinding exists, a new one is placed right after the
                        // first child of runtime, or at the start if runtime is empty. If there is
                        // no runtime element, runtimeNode is null and the method returns false.
                        runtimeNode.InsertAfter(newAssemblyBinding, runtimeNode.FirstChild);

                        // The new assemblyBinding is still empty, so FirstChild is null and
                        // InsertAfter places dependentAssembly as its first and only child.
                        newAssemblyBinding.InsertAfter(dependentAssembly, newAssemblyBinding.FirstChild);
                    }

                    xmlDoc.Save(config.FilePath);
                }

            }
            catch (Exception ex)
            {
                // Any failure turns into false with nothing logged. A save that has already
                // happened is not undone.
                isSuccessful = false;
            }
            return isSuccessful;
        }

        /// <summary>
        /// Applies the redirect rules of UpdateMachineConfig to every entry of a list that maps DLL
        /// file names to version values. Versions come from the list instead of the cache, and
        /// errors are logged by type.
        /// </summary>
        public static bool UpdateMachineConfigEx(Hashtable assemblyList)
        {
            bool isSuccessful = true;
            string filePath = string.Empty;

            try
            {
                // machine.config is reopened, loaded and saved separately for each assembly, so
                // each change is on disk before the next entry is processed. An exception stops
                // the loop but keeps the entries already saved.
                foreach (string assemblyFullName in assemblyList.Keys)
                {
                    string assemblyVersion = assemblyList[assemblyFullName].ToString();
                    // Keys are file names, and the extension is removed to get the identity name.
                    // For example "Foo.Bar.dll" becomes "Foo.Bar".
                    string assembly = Path.GetFileNameWithoutExtension(assemblyFullName);

                    //Load private config
                    Configuration config = ConfigurationManager.OpenMachineConfiguration();
                    filePath = config.FilePath;
                    ConfigurationManager.OpenMappedMachineConfiguration(new ConfigurationFileMap(config.FilePath));

                    File.SetAttributes(config.FilePath, FileAttributes.Normal);

                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(config.FilePath);

                    System.Xml.XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                    nsmgr.AddNamespace("def", "urn:schemas-microsoft-com:asm.v1");

                    string xpath = string.Format("//def:assemblyIdentity[@name='{0}']/parent::*", assembly);
                    XmlNode parentNode = xmlDoc.SelectSingleNode(xpath, nsmgr);

                    if (parentNode != null)
                    {
                        Version prevVersion = new Version(parentNode.LastChild.Attributes["newVersion"].Value);
                        Version newVersion = new Version(assemblyVersion);

                        if (newVersion.CompareTo(prevVersion) != 0)
                        {
                            string oldVersion = "1.0.0.0-" + newVersion.ToString();

                            parentNode.LastChild.Attributes["oldVersion"].Value = oldVersion;
                            parentNode.LastChild.Attributes["newVersion"].Value = newVersion.ToString();
                            xmlDoc.Save(config.FilePath);
                        }
                    }

                    else if (!string.IsNullOrEmpty(assemblyVersion))
                    {
                        Version newVersion = new Version(assemblyVersion);

                        string oldVersion = string.Format("1.0.0.0-{0:S}", newVersion.ToString());

                        XmlElement dependentAssembly = xmlDoc.CreateElement("dependentAssembly", @"urn:schemas-microsoft-com:asm.v1");
                        XmlElement assemblyIdentity = xmlDoc.CreateElement("assemblyIdentity", @"urn:schemas-microsoft-com:asm.v1");
                        assemblyIdentity.SetAttribute("name", assembly);
                        assemblyIdentity.SetAttribute("publicKeyToken", "6c13fd0b3604de03");
                        dependentAssembly.AppendChild(assemblyIdentity);

                        XmlElement bindingRedirect = xmlDoc.CreateElement("bindingRedirect", @"urn:schemas-microsoft-com:asm.v1");
                        bindingRedirect.SetAttribute("oldVersion", oldVersion);
                        bindingRedirect.SetAttribute("newVersion", newVersion.ToString());
                        dependentAssembly.AppendChild(bindingRedirect);

                        XmlNode assemblyBinding = xmlDoc.SelectSingleNode("//def:assemblyBinding", nsmgr);
                        if (assemblyBinding != null)
                        {
                            assemblyBinding.InsertAfter(dependentAssembly, assemblyBinding.LastChild);
                        }
                        else
                        {
                            XmlElement newAssemblyBinding = xmlDoc.CreateElement("assemblyBinding", @"urn:schemas-microsoft-com:asm.v1");
                            XmlNode runtimeNode = xmlDoc.SelectSingleNode("//runtime");
                            if (runtimeNode != null)
                            {
                                runtimeNode.InsertAfter(newAssemblyBinding, runtimeNode.FirstChild);
                                newAssemblyBinding.InsertAfter(dependentAssembly, newAssemblyBinding.FirstChild);
                            }
                            else
                            {
                                Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Machine_Config_Corrupted"), filePath));
                                // Returning here skips the catch, so the only log entry is the
                                // corrupted-file message. Assemblies processed before this one
                                // keep their saved redirects.
                                return false;
                            }
                        }

                        xmlDoc.Save(config.FilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                // A ConfigurationErrorsException is logged with the file name it carries. Every
                // other exception is logged with the machine.config path recorded in filePath
                // before the failure. Either way the result becomes false.
                if (ex is ConfigurationErrorsException)
                {
                    ConfigurationErrorsException exx = ex as ConfigurationErrorsException;
                    // Access problems are detected by searching the lower-cased exception message
                    // for the words "cannot access", so the choice of log message depends on that
                    // message text.
                    if (exx.Message.ToLower().Contains("cannot access"))
                    {
                        Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Machine_Config_Access_Denied"), exx.Filename));
                        Logger.WriteToErrorLog(exx.Message);
                    }
                    else
                    {
                        Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Machine_Config_Unknown"), exx.Filename));
                        Logger.WriteToErrorLog(exx.Message);
                    }
                }
                else if (ex is XPathException)
                {
                    Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Machine_Config_Unknown"), filePath));
                    Logger.WriteToErrorLog(ex.Message);
                }
                else
                {
                    Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Machine_Config_Unknown"), filePath));
                    Logger.WriteToErrorLog(ex.Message);
                }
                isSuccessful = false;
            }
            return isSuccessful;
        }

        /// <summary>
        /// Writes redirects for a list of assemblies just as UpdateMachineConfigEx does, but points
        /// each one at version 0.0.0.0. New entries are tagged with an en-us culture, which
        /// RemoveUnusedInMachineConfig later relies on.
        /// </summary>
        public static bool UpdateMachineConfigForPseudo(Hashtable assemblyList)
        {
            bool isSuccessful = true;
            string filePath = string.Empty;

            try
            {
                foreach (string assemblyFullName in assemblyList.Keys)
                {
                    string assemblyVersion = assemblyList[assemblyFullName].ToString();
                    string assembly = Path.GetFileNameWithoutExtension(assemblyFullName);

                    //Load private config
                    Configuration config = ConfigurationManager.OpenMachineConfiguration();
                    filePath = config.FilePath;
                    ConfigurationManager.OpenMappedMachineConfiguration(new ConfigurationFileMap(config.FilePath));

                    File.SetAttributes(config.FilePath, FileAttributes.Normal);

                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(config.FilePath);

                    System.Xml.XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                    nsmgr.AddNamespace("def", "urn:schemas-microsoft-com:asm.v1");

                    string xpath = string.Format("//def:assemblyIdentity[@name='{0}']/parent::*", assembly);
                    XmlNode parentNode = xmlDoc.SelectSingleNode(xpath, nsmgr);

                    if (parentNode != null)
                    {
                        Version prevVersion = new Version(parentNode.LastChild.Attributes["newVersion"].Value);
                        Version newVersion = new Version(assemblyVersion);

                        if (newVersion.CompareTo(prevVersion) != 0)
                        {
                            string oldVersion = "0.0.0.0-" + newVersion.ToString();

                            parentNode.LastChild.Attributes["oldVersion"].Value = oldVersion;
                            // An existing entry keeps whatever culture attribute it had. Only
                            // newly created identities get the en-us culture below.
                            parentNode.LastChild.Attributes["newVersion"].Value = new Version(0, 0, 0, 0).ToString();
                            xmlDoc.Save(config.FilePath);
                        }
                    }

                    else if (!string.IsNullOrEmpty(assemblyVersion))
                    {
                        Version newVersion = new Version(assemblyVersion);

                        string oldVersion = string.Format("0.0.0.0-{0:S}", newVersion.ToString());
                        XmlElement dependentAssembly = xmlDoc.CreateElement("dependentAssembly", @"urn:schemas-microsoft-com:asm.v1");
                        XmlElement assemblyIdentity = xmlDoc.CreateElement("assemblyIdentity", @"urn:schemas-microsoft-com:asm.v1");
                        assemblyIdentity.SetAttribute("name", assembly);
                        assemblyIdentity.SetAttribute("publicKeyToken", "6c13fd0b3604de03");
                        // RemoveUnusedInMachineConfig removes only identities with this culture,
                        // so it is what marks entries created here as removable.
                        assemblyIdentity.SetAttribute("culture", "en-us");
                        dependentAssembly.AppendChild(assemblyIdentity);

                        XmlElement bindingRedirect = xmlDoc.CreateElement("bindingRedirect", @"urn:schemas-microsoft-com:asm.v1");
                        bindingRedirect.SetAttribute("oldVersion", oldVersion);
                        bindingRedirect.SetAttribute("newVersion", new Version(0, 0, 0, 0).ToString());
                        dependentAssembly.AppendChild(bindingRedirect);

                        XmlNode assemblyBinding = xmlDoc.SelectSingleNode("//def:assemblyBinding", nsmgr);
                        if (assemblyBinding != null)
                        {
                            assemblyBinding.InsertAfter(dependentAssembly, assemblyBinding.LastChild);
                        }
                        else
                        {
                            XmlElement newAssemblyBinding = xmlDoc.CreateElement("assemblyBinding", @"urn:schemas-microsoft-com:asm.v1");
                            XmlNode runtimeNode = xmlDoc.SelectSingleNode("//runtime");
                            if (runtimeNode != null)
                            {
                                runtimeNode.InsertAfter(newAssemblyBinding, runtimeNode.FirstChild);
                                newAssemblyBinding.InsertAfter(dependentAssembly, newAssemblyBinding.FirstChild);
                            }
                            else
                            {
                                Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Machine_Config_Corrupted"), filePath));
                                return false;
                            }
                        }
                        xmlDoc.Save(config.FilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex is ConfigurationErrorsException)
                {
                    ConfigurationErrorsException exx = ex as ConfigurationErrorsException;
                    if (exx.Message.ToLower().Contains("cannot access"))
                    {
                        Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Machine_Config_Access_Denied"), exx.Filename));
                        Logger.WriteToErrorLog(exx.Message);
                    }
                    else
                    {
                        Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Machine_Config_Unknown"), exx.Filename));
                        Logger.WriteToErrorLog(exx.Message);
                    }
                }
                else if (ex is XPathException)
                {
                    Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Machine_Config_Unknown"), filePath));
                    Logger.WriteToErrorLog(ex.Message);
                }
                else
                {
                    Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Machine_Config_Unknown"), filePath));
                    Logger.WriteToErrorLog(ex.Message);
                }
                isSuccessful = false;
            }
            return isSuccessful;
        }

        /// <summary>
        /// Removes from machine.config every dependentAssembly whose identity has the culture en-us
        /// and whose name plus ".dll" is not a key of assemblyList. Entries with any other culture
        /// or with no culture are left alone.
        /// </summary>
        public static void RemoveUnusedInMachineConfig(Hashtable assemblyList)
        {
            string assembly;

            try
            {
                Configuration config = ConfigurationManager.OpenMachineConfiguration();
                ConfigurationSection runtimeSection = ConfigurationManager.OpenMappedMachineConfiguration(new ConfigurationFileMap(config.FilePath)).Sections["runtime"];

                File.SetAttributes(config.FilePath, FileAttributes.Normal);
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(config.FilePath);

	            System.Xml.XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
	            nsmgr.AddNamespace("def", "urn:schemas-microsoft-com:asm.v1");

                // Every assemblyBinding element in the file is scanned, not only the first.
                foreach (XmlNode assemblyBindingNode in xmlDoc.SelectNodes("//def:assemblyBinding", nsmgr))
                {
                    XmlNodeList bindingChildren = assemblyBindingNode.ChildNodes;

                    // The child list is live and shrinks when a node is removed, so walking from
                    // the last index down keeps the indexes of the children not yet visited valid.
                    for (int i = bindingChildren.Count - 1; i >= 0; i--)
                    {
                        if (bindingChildren[i].FirstChild != null)
                        {
                            // The first child of each binding child is taken to be its
                            // assemblyIdentity. A first child without a name attribute throws,
                            // which ends the whole pass, and removals saved before that point
                            // remain.
                            assembly = bindingChildren[i].FirstChild.Attributes["name"].Value;
                            string culture = "";

                            if (bindingChildren[i].FirstChild.Attributes["culture"] != null)
                            {
                                culture = bindingChildren[i].FirstChild.Attributes["culture"].Value;
                            }

                            // The match needs three things: the name is missing from the list, the
                            // culture compares equal to "en-us" ignoring case, and the node still
                            // has a parent. For example, an identity "Foo" with culture "EN-US" is
                            // removed when "Foo.dll" is not a key.
                            if (!assemblyList.ContainsKey(String.Format("{0}.dll", assembly)) && culture.ToLower() == "en-us" && bindingChildren[i].ParentNode != null)
                            {
                                bindingChildren[i].ParentNode.RemoveChild(bindingChildren[i]);

                                // The file is saved after each removal, so a later failure cannot
                                // lose removals already made.
                                xmlDoc.Save(config.FilePath);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // All failures are reduced to one fixed message in the error log, without the
                // exception text.
                Logger.WriteToErrorLog(Program.ResourceManager.GetString("ICI_Error_Missing_Assembly_Redirection"));
            }
        }

        /// <summary>
        /// Applies the UpdateMachineConfigEx redirect rules to the machine.config of the .NET 4
        /// installation, found through Utilities.GetDotNetInstallPath, instead of the file reported
        /// by ConfigurationManager.
        /// </summary>
        public static bool UpdateMachineConfigDotNet40(Hashtable assemblyList)
        {
            bool isSuccessful = true;
            string assembly;
            string machineConfig = string.Empty;

            try
            {
                // The config file is expected at Config/machine.config under the returned install
                // path.
                machineConfig = Path.Combine(Utilities.GetDotNetInstallPath("4"), @"Config/machine.config");

                // If that file does not exist, nothing is changed or logged and the method returns
                // true.
                if (File.Exists(machineConfig))
                {
                    foreach (string assemblyFullName in assemblyList.Keys)
                    {
                        string assemblyVersion = assemblyList[assemblyFullName].ToString();
                        assembly = Path.GetFileNameWithoutExtension(assemblyFullName);

                        // As in the other update methods, the file is loaded and saved again for
                        // each assembly in the list.
                        File.SetAttributes(machineConfig, FileAttributes.Normal);
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.Load(machineConfig);

                        System.Xml.XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                        nsmgr.AddNamespace("def", "urn:schemas-microsoft-com:asm.v1");

                        string xpath = string.Format("//def:assemblyIdentity[@name='{0}']/parent::*", assembly);
                        XmlNode parentNode = xmlDoc.SelectSingleNode(xpath, nsmgr);

                        if (parentNode != null)
                        {
                            // The last child may be a text or comment node, whose Attributes is
                            // null. Such entries are skipped here instead of throwing.
                            if (parentNode.LastChild.Attributes != null)
                            {
                                Version prevVersion = new Version(parentNode.LastChild.Attributes["newVersion"].Value);
                                Version newVersion = new Version(assemblyVersion);

                                if (newVersion.CompareTo(prevVersion) != 0)
                                {
                                    string oldVer = "1.0.0.0-" + newVersion;

                                    parentNode.LastChild.Attributes["oldVersion"].Value = oldVer;
                                    parentNode.LastChild.Attributes["newVersion"].Value = newVersion.ToString();
                                    xmlDoc.Save(machineConfig);
                                }
                            }
                        }
                        else if (!string.IsNullOrEmpty(assemblyVersion))
                        {
                            Version newVersion = new Version(assemblyVersion);

                            string oldVer = string.Format("1.0.0.0-{0:S}", newVersion);
                            XmlElement dependentAssembly = xmlDoc.CreateElement("dependentAssembly", @"urn:schemas-microsoft-com:asm.v1");
                            XmlElement assemblyIdentity = xmlDoc.CreateElement("assemblyIdentity", @"urn:schemas-microsoft-com:asm.v1");
                            assemblyIdentity.SetAttribute("name", assembly);
                            assemblyIdentity.SetAttribute("publicKeyToken", "6c13fd0b3604de03");
                            dependentAssembly.AppendChild(assemblyIdentity);

                            XmlElement bindingRedirect = xmlDoc.CreateElement("bindingRedirect", @"urn:schemas-microsoft-com:asm.v1");
                            bindingRedirect.SetAttribute("oldVersion", oldVer);
                            bindingRedirect.SetAttribute("newVersion", newVersion.ToString());
                            dependentAssembly.AppendChild(bindingRedirect);

                            XmlNode assemblyBinding = xmlDoc.SelectSingleNode("//def:assemblyBinding", nsmgr);
                            if (assemblyBinding != null)
                            {
                                assemblyBinding.InsertAfter(dependentAssembly, assemblyBinding.LastChild);
                            }
                            else
                            {
                                XmlElement newAssemblyBinding = xmlDoc.CreateElement("assemblyBinding", @"urn:schemas-microsoft-com:asm.v1");
                                XmlNode runtimeNode = xmlDoc.SelectSingleNode("//runtime");
                                if (runtimeNode != null)
                                {
                                    runtimeNode.InsertAfter(newAssemblyBinding, runtimeNode.FirstChild);
                                    newAssemblyBinding.InsertAfter(dependentAssembly, newAssemblyBinding.FirstChild);
                                }
                                else
                                {
                                    Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Machine_Config_Corrupted"), machineConfig));
                                    // This early return skips the catch, so the only log line is
                                    // the corrupted-file message, and assemblies already processed
                                    // stay saved.
                                    return false;
                                }
                            }

                            xmlDoc.Save(machineConfig);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception is logged with the same unknown-error message and the .NET 4
                // config path.
                Logger.WriteToAllLogs(string.Format(Program.ResourceManager.GetString("ICI_Error_Machine_Config_Unknown"), machineConfig));
                Logger.WriteToErrorLog(ex.Message);
                isSuccessful = false;
            }
            return isSuccessful;
        }

        /// <summary>
        /// Checks, without writing, that machine.config has a redirect for each listed assembly
        /// whose newVersion equals the listed version. Each missing or different redirect is
        /// logged.
        /// </summary>
        public static void ValidateMachineConfig(Hashtable assemblyList)
        {
            try
            {
                Configuration config = ConfigurationManager.OpenMachineConfiguration();

		        ConfigurationSection runtimeSection = ConfigurationManager.OpenMappedMachineConfiguration(new ConfigurationFileMap(config.FilePath)).Sections["runtime"];

		        File.SetAttributes(config.FilePath, FileAttributes.Normal);

		        foreach (string assemblyFullName in assemblyList.Keys)
		        {
                   string assemblyVersion = assemblyList[assemblyFullName].ToString();
			       string assembly = Path.GetFileNameWithoutExtension(assemblyFullName);

			        if (!string.IsNullOrEmpty(assemblyVersion) && assemblyVersion != "0.0.0.0")
			        {
				        XmlDocument xmlDoc = new XmlDocument();
				        // The file is loaded again for each assembly checked.
				        xmlDoc.Load(config.FilePath);

				        System.Xml.XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
				        nsmgr.AddNamespace("def", "urn:schemas-microsoft-com:asm.v1");

				        string xpath = string.Format("//def:assemblyIdentity[@name='{0}']/parent::*", assembly);

				        XmlNode parentNode = xmlDoc.SelectSingleNode(xpath, nsmgr);
				        if (parentNode != null)
				        {
                            if (parentNode.LastChild.Attributes != null)
                            {
                                Version prevVersion = new Version(parentNode.LastChild.Attributes["newVersion"].Value);
                                Version newVersion = new Version(assemblyVersion);

                                if (newVersion.CompareTo(prevVersion) != 0)
                                {
                                    string logMessage = string.Format(Program.ResourceManager.GetString("ICI_Error_Incorrect_Assembly_Redirection"), assembly, newVersion, prevVersion);
                                    Logger.WriteToAllLogs(logMessage);
                                    Logger.WriteToErrorLog(logMessage);
                                }
                            }
                            else
                            {
                                // A last child without attributes is reported the same way as a
                                // missing redirect.
                                string logMessage = string.Format(Program.ResourceManager.GetString("ICI_Error_Missing_Assembly_Redirection_For"), assembly, assemblyVersion);
                                Logger.WriteToAllLogs(logMessage);
                                Logger.WriteToErrorLog(logMessage);
                            }
				        }
                        else
				        {
                            string logMessage = string.Format(Program.ResourceManager.GetString("ICI_Error_Missing_Assembly_Redirection_For"), assembly, assemblyVersion);
                            Logger.WriteToAllLogs(logMessage);
                            Logger.WriteToErrorLog(logMessage);
                        }
			        }
		        }
            }
            catch (Exception ex)
            {
                // Any exception ends the check and logs one fixed message, without the exception
                // text, to both logs.
                string logMessage = Program.ResourceManager.GetString("ICI_Error_Missing_Assembly_Redirection");
                Logger.WriteToAllLogs(logMessage);
                Logger.WriteToErrorLog(logMessage);
            }
        }

        /// <summary>
        /// For each installed product, compares the client and server versions stored under
        /// InstrumentConfig in the default components file with the version each module should
        /// have. It only logs and returns true.
        /// </summary>
        public static bool ValidateInstrumentConfigVersion(Hashtable assemblyList)
        {
            string filePath = string.Format("{0}/Bin/AcquityComponents.xml", Utilities.ICSInstallDir);
            // Keys of this dictionary are product names and values are the namespace, meaning the
            // element name under InstrumentConfig.
            IDictionary<object, object> productsHashTable = Utilities.GetInstalledProducts();

            try
            {
                File.SetAttributes(filePath, FileAttributes.Normal);
                try
                {
                    foreach (KeyValuePair<object, object> product in productsHashTable)
                    {
                        string productName = product.Key as string;
                        // Products named by the listed constants are skipped. Three are matched
                        // anywhere in the upper-cased name, while the other two must equal the
                        // whole upper-cased name.
                        if (productName.ToUpper().Contains(Constants.PRODUCT_CONNECTIONS) ||
                            productName.ToUpper().Contains(Constants.PRODUCT_LOCAL_CONSOLE_CONTROLLER) ||
                            productName.ToUpper().Contains(Constants.PRODUCT_COLUMNS_CALCULATOR) ||
                            productName.ToUpper() == Constants.PRODUCT_AGILENT_LC_CONTROL_SOFTWARE ||
                            productName.ToUpper() == Constants.PRODUCT_AGILENT_LC)
                        {
                            continue;
                        }

                        string nameSpace = product.Value as string;

                        // WinLog+ check for "wprep"
                        if (nameSpace != null && nameSpace.ToLower() == "wprep")
                        {
                            // The namespace value "wprep", in any case, is checked under the
                            // element name WPC instead.
                            nameSpace = "WPC";
                        }

                        // load the xml file
                        XmlDocument xmlDoc = new XmlDocument();
                        // The file is loaded again for each product, although this method never
                        // changes it.
                        xmlDoc.Load(filePath);
                        // A product with no element under InstrumentConfig is reported as missing
                        // from the components file.
                        if (xmlDoc.SelectSingleNode("//InstrumentConfig/" + nameSpace) != null)
                        {
                            // Client
                            XmlNode nodeModuleClient = xmlDoc.SelectSingleNode(string.Format(@"//InstrumentConfig/{0}/Client/Module", nameSpace));
                            if (nodeModuleClient != null)
                            {
                                string moduleClient = nodeModuleClient.InnerText;
                                XmlNode nodeVersionClient = xmlDoc.SelectSingleNode(string.Format(@"//InstrumentConfig/{0}/Client/Version", nameSpace));

                                if (nodeVersionClient != null)
                                {
                                    Version versionClient = new Version(nodeVersionClient.InnerText);
                                    string clientAssemblyFullName = string.Format("{0}.dll", moduleClient);
                                    // A Version made with no arguments is 0.0. If no match is
                                    // found below, the stored version is compared against 0.0 and
                                    // is reported as wrong unless it is "0.0" itself.
                                    Version assemblyVersionClient = new Version();

                                    // Acquity specific code.
                                    if (clientAssemblyFullName.ToUpper() == "TALRELOR.ACQUITY.MSDETECTOR.DLL")
                                    {


                                        // For this one client module, the expected version is the
                                        // installed cache version that equals the stored version
                                        // exactly. In effect this checks that the stored version
                                        // is installed, not that it is the newest.
                                        var versions = GACUtilEx.GetAssemblyVersions(clientAssemblyFullName);
                                        foreach (Version version in versions)
                                        {
                                            if (versionClient.CompareTo(version) == 0)
                                            {
                                                assemblyVersionClient = version;
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Other modules take the version from assemblyList when
                                        // "<Module>.dll" is a key, and otherwise the newest
                                        // version found in the cache.
                                        assemblyVersionClient = assemblyList.ContainsKey(clientAssemblyFullName) ? new Version(assemblyList[clientAssemblyFullName].ToString()) : new Version(GACUtilEx.GetLatestVersion(clientAssemblyFullName));
                                    }
                                    // End of Acquity specific code.

                                    if (versionClient.CompareTo(assemblyVersionClient) != 0)
                                    {
                                        // The message names only the product, so client and server
                                        // mismatches of one product give the same text.
                                        Logger.WriteToAllLogsEx(string.Format(Program.ResourceManager.GetString("ICI_Error_Incorrect_Config_Components"), productName));
                                    }
                                }
                            }
                            else
                            {
                                // A missing client Module is logged, while a missing server Module
                                // or a missing Version node is passed over without a log entry.
                                Logger.WriteToAllLogsEx(string.Format(Program.ResourceManager.GetString("ICI_Error_Missing_Config_Components"), productName));
                            }

                            // Server
                            XmlNode nodeModuleServer = xmlDoc.SelectSingleNode(string.Format(@"//InstrumentConfig/{0}/Server/Module", nameSpace));
                            if (nodeModuleServer != null)
                            {
                                string moduleServer = nodeModuleServer.InnerText;
                                XmlNode nodeVersionServer = xmlDoc.SelectSingleNode(string.Format(@"//InstrumentConfig/{0}/Server/Version", nameSpace));

                                if (nodeVersionServer != null)
                                {
                                    Version versionServer = new Version(nodeVersionServer.InnerText);
                                    string serverAssemblyFullName = string.Format("{0}.dll", moduleServer);
                                    Version assemblyVersionServer = new Version();

                                    // Acquity specific code.
                                    if (serverAssemblyFullName.ToUpper() == "TALRELOR.ACQUITY.REMOTEMS.DLL")
                                    {


                                        // The server side uses its own special module name with
                                        // the same exact-match search as the client side.
                                        var versions = GACUtilEx.GetAssemblyVersions(serverAssemblyFullName);
                                        foreach (Version version in versions)
                                        {
                                            if (versionServer.CompareTo(version) == 0)
                                            {
                                                assemblyVersionServer = version;
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        assemblyVersionServer = assemblyList.ContainsKey(serverAssemblyFullName) ? new Version(assemblyList[serverAssemblyFullName].ToString()) : new Version(GACUtilEx.GetLatestVersion(serverAssemblyFullName));
                                    }
                                    // End of Acquity specific code.

                                    if (versionServer.CompareTo(assemblyVersionServer) != 0)
                                    {
                                        Logger.WriteToAllLogsEx(string.Format(Program.ResourceManager.GetString("ICI_Error_Incorrect_Config_Components"), productName));
                                    }
                                }
                            }
                        }
                        else
                        {
                            Logger.WriteToAllLogsEx(string.Format(Program.ResourceManager.GetString("ICI_Error_Missing_Config_Components"), productName));
                        }
                    }
                }
                catch (Exception exx)
                {
                    // This try block wraps the whole loop. A malformed version text, a null
                    // product name or a load failure ends the checks for all remaining products
                    // after one error log line.
                    Logger.WriteToErrorLog(exx.Message);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
            // The result is true whatever was found. Mismatches appear only in the logs.
            return true;
        }

        /// <summary>
        /// Same checks as ValidateInstrumentConfigVersion, but for a named components file and for
        /// the products returned by GetInstalledOEMProducts. There is no skip list and no namespace
        /// mapping, and the messages also carry the file name.
        /// </summary>
        public static bool ValidateInstrumentConfigVersionEx(Hashtable assemblyList, string componentsXml)
        {
            string filePath = string.Format("{0}/Bin/{1}", Utilities.ICSInstallDir, componentsXml);
            // Every returned product is checked, so each needs an element under InstrumentConfig
            // in this file to avoid a missing-entry log.
            IDictionary<object, object> productsHashTable = Utilities.GetInstalledOEMProducts();

            try
            {
                File.SetAttributes(filePath, FileAttributes.Normal);
                try
                {
                    foreach (KeyValuePair<object, object> product in productsHashTable)
                    {
                        string productName = product.Key as string;
                        string nameSpace = product.Value as string;

                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.Load(filePath);
                        // A null namespace value turns the query into "//InstrumentConfig/" with
                        // nothing after the slash.
                        if (xmlDoc.SelectSingleNode("//InstrumentConfig/" + nameSpace) != null)
                        {
                            XmlNode nodeModule = xmlDoc.SelectSingleNode(string.Format(@"//InstrumentConfig/{0}/Client/Module", nameSpace));
                            if (nodeModule != null)
                            {
                                string module = nodeModule.InnerText;
                                XmlNode nodeVersion = xmlDoc.SelectSingleNode(string.Format(@"//InstrumentConfig/{0}/Client/Version", nameSpace));

                                if (nodeVersion != null)
                                {
                                    Version version = new Version(nodeVersion.InnerText);
                                    string clientAssemblyFullName = string.Format("{0}.dll", module);
                                    Version assemblyVersion = new Version();

                                    // Acquity specific code.
                                    if (clientAssemblyFullName.ToUpper() == "TALRELOR.ACQUITY.MSDETECTOR.DLL")
                                    {
                                        var versions = GACUtilEx.GetAssemblyVersions(clientAssemblyFullName);
                                        foreach (Version ver in versions)
                                        {
                                            if (version.CompareTo(ver) == 0)
                                            {
                                                assemblyVersion = ver;
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Other client modules use the listed version, or else the
                                        // newest version in the cache, as in the base method.
                                        assemblyVersion = assemblyList.ContainsKey(clientAssemblyFullName) ? new Version(assemblyList[clientAssemblyFullName].ToString()) : new Version(GACUtilEx.GetLatestVersion(clientAssemblyFullName));
                                    }
                                    // End of Acquity specific code.

                                    if (version.CompareTo(assemblyVersion) != 0)
                                    {
                                        // The file name passed in is added to the message so that
                                        // problems in different components files can be told
                                        // apart.
                                        Logger.WriteToAllLogsEx(string.Format(Program.ResourceManager.GetString("ICI_Error_Incorrect_Config_Components_Ex"), productName, componentsXml));
                                    }
                                }
                            }
                            else
                            {
                                Logger.WriteToAllLogsEx(string.Format(Program.ResourceManager.GetString("ICI_Error_Missing_Config_Components_Ex"), productName, componentsXml));
                            }

                            // Server
                            XmlNode nodeModuleServer = xmlDoc.SelectSingleNode(string.Format(@"//InstrumentConfig/{0}/Server/Module", nameSpace));
                            if (nodeModuleServer != null)
                            {
                                string moduleServer = nodeModuleServer.InnerText;
                                XmlNode nodeVersionServer = xmlDoc.SelectSingleNode(string.Format(@"//InstrumentConfig/{0}/Server/Version", nameSpace));

                                if (nodeVersionServer != null)
                                {
                                    Version versionServer = new Version(nodeVersionServer.InnerText);
                                    string serverAssemblyFullName = string.Format("{0}.dll", moduleServer);
                                    Version assemblyVersionServer = new Version();

                                    // Acquity specific code.
                                    if (serverAssemblyFullName.ToUpper() == "TALRELOR.ACQUITY.REMOTEMS.DLL")
                                    {


                                        var versions = GACUtilEx.GetAssemblyVersions(serverAssemblyFullName);
                                        foreach (Version version in versions)
                                        {
                                            if (versionServer.CompareTo(version) == 0)
                                            {
                                                assemblyVersionServer = version;
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        assemblyVersionServer = assemblyList.ContainsKey(serverAssemblyFullName) ? new Version(assemblyList[serverAssemblyFullName].ToString()) : new Version(GACUtilEx.GetLatestVersion(serverAssemblyFullName));
                                    }
                                    // End of Acquity specific code.

                                    if (versionServer.CompareTo(assemblyVersionServer) != 0)
                                    {
                                        Logger.WriteToAllLogsEx(string.Format(Program.ResourceManager.GetString("ICI_Error_Incorrect_Config_Components_Ex"), productName, componentsXml));
                                    }
                                }
                            }
                        }
                        else
                        {
                            Logger.WriteToAllLogsEx(string.Format(Program.ResourceManager.GetString("ICI_Error_Missing_Config_Components_Ex"), productName, componentsXml));
                        }
                    }
                }
                catch (Exception exx)
                {
                    Logger.WriteToErrorLog(exx.Message);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
            return true;
        }

        /**
        * Retrieve module and lib names
        */
        public static IDictionary<object, object> GetModules()
        {
            // Builds a map from each client Module name under InstrumentConfig in the default
            // components file to its ControlPanel text. Entries where either value is missing or
            // empty are left out.
            string filePath = string.Format("{0}/Bin/AcquityComponents.xml", Utilities.ICSInstallDir);
            IDictionary<object, object> moduleLibNames = new Dictionary<object, object>();

            try
            {
                File.SetAttributes(filePath, FileAttributes.Normal);
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(filePath);

                XmlNodeList nodeList = xmlDoc.SelectNodes(@"//InstrumentConfig");
                if (nodeList != null)
                {
                    foreach (XmlNode instrumentNode in nodeList)
                    {
                        foreach (XmlNode instrumentNodeChild in instrumentNode.ChildNodes)
                        {
                            // Each child element name of InstrumentConfig is used as an instrument
                            // name inside the XPath queries below.
                            string instrumentName = instrumentNodeChild.Name;

                            // The queries start from the document root with "//", so when two
                            // InstrumentConfig blocks contain the same instrument name, both
                            // iterations read the first block.
                            XmlNode nodeModule = xmlDoc.SelectSingleNode(string.Format(@"//InstrumentConfig/{0}/Client/Module", instrumentName));

                            if (nodeModule != null)
                            {
                                string module = nodeModule.InnerText;

                                if (!string.IsNullOrEmpty(module))
                                {
                                    XmlNode nodeLib = xmlDoc.SelectSingleNode(string.Format(@"//InstrumentConfig/{0}/Client/ControlPanel", instrumentName));

                                    if (nodeLib != null)
                                    {
                                        string lib = nodeLib.InnerText;

                                        if (!string.IsNullOrEmpty(lib))
                                        {
                                            // Setting through the indexer means a module listed
                                            // twice keeps the ControlPanel value of the last one
                                            // read.
                                            moduleLibNames[module] = lib;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On error the entries gathered so far are still returned.
                Logger.WriteToErrorLog(ex.Message);
            }
            return moduleLibNames;
        }

        /**
        * Retrieve module names
        */
        public static IDictionary<object, object> GetModulesHTML()
        {
            // Builds a map from client Module name to directory name for each subdirectory of HTML
            // that holds an XML file named like the directory. UpdateConsoleComponentHTML compares
            // these keys with those from GetModules.
            IDictionary<object, object> moduleLibNames = new Dictionary<object, object>();
            string dirHTML = Path.Combine(Utilities.ICSInstallDir, "HTML");

            try
            {
                if (Directory.Exists(dirHTML))
                {
                    // Only the direct subdirectories of HTML are searched, not deeper levels.
                    string[] dirHTMLocations = Directory.GetDirectories(dirHTML);
                    foreach (string childDir in dirHTMLocations)
                    {
                        DirectoryInfo di = new DirectoryInfo(childDir);

                        // find directory with matching XML file
                        foreach (FileInfo subFile in di.GetFiles())
                        {
                            string xmlName = Path.GetFileNameWithoutExtension(subFile.FullName.ToLower());
                            string dirName = di.Name.ToLower();

                            // File and directory names are compared ignoring case, but the
                            // extension check is case-sensitive. For example, "Foo/foo.xml"
                            // matches directory "Foo" while "Foo/Foo.XML" does not.
                            if (xmlName == dirName && Path.GetExtension(subFile.FullName) == ".xml")
                            {
                                string filePath = subFile.FullName;
                                File.SetAttributes(filePath, FileAttributes.Normal);

                                XmlDocument xmlDoc = new XmlDocument();
                                xmlDoc.Load(filePath);

                                // loop through each xml file retrieving the ClientModule and ClientLib data.
                                XmlNode nodeModule1 = xmlDoc.DocumentElement.SelectSingleNode(string.Format(@"//InstrumentConfig/{0}", di.Name.ToUpper()));
                                // Two layouts are accepted. The upper-cased directory name can be
                                // an element under InstrumentConfig, or any element of that name
                                // in the document. The first layout is tried first. XPath names
                                // are case-sensitive, so the elements must be written in upper
                                // case.
                                XmlNode nodeModule2 = xmlDoc.DocumentElement.SelectSingleNode(string.Format(@"//{0}", di.Name.ToUpper()));

                                if (nodeModule1 != null)
                                {
                                    XmlNode node = xmlDoc.SelectSingleNode(string.Format(@"//InstrumentConfig/{0}/Client/Module", di.Name.ToUpper()));
                                    if (node != null)
                                    {
                                        string module = node.InnerText;
                                        if (!string.IsNullOrEmpty(module))
                                        {
                                            // The stored value is the directory name as it is on
                                            // disk, not upper-cased. UpdateConsoleComponentHTML
                                            // later builds "-i<dir>/<dir>.xml" from it.
                                            moduleLibNames[module] = di.Name;
                                        }
                                    }
                                }
                                else if (nodeModule2 != null)
                                {
                                    XmlNode node = xmlDoc.SelectSingleNode(string.Format(@"//{0}/Client/Module", di.Name.ToUpper()));
                                    if (node != null)
                                    {
                                        string module = node.InnerText;
                                        if (!string.IsNullOrEmpty(module))
                                        {
                                            moduleLibNames[module] = di.Name;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
            return moduleLibNames;
        }

        /**
        * Process the data
        */
        public static void UpdateConsoleComponentHTML()
        {
            // Adds to the default components file each module that has an HTML folder but no entry
            // under InstrumentConfig. It does this by calling EditModule with an include argument
            // built from the folder name.
            try
            {
                ModuleHandler handler = new ModuleHandler();			

                // The handler is pointed at the components file before any EditModule call, and
                // every call below goes to that file.
                handler.SetFile(Utilities.ICSInstalledDir, @"Bin/AcquityComponents.xml");

                IDictionary<object, object> dictHTML = GetModulesHTML();
                IDictionary<object, object> dictInstrument = GetModules();

                // List A matches List B, we do not add List A to List B
                IEnumerable<object> intersect = dictHTML.Keys.Intersect(dictInstrument.Keys);

                // List A does NOT match List B, we ONLY add List A to List B
                IEnumerable<object> except = dictHTML.Keys.Except(intersect);

                // add each HTML module that is missing from the components file
                for (int i = 0; i < except.Count(); i++) {
                    // The Except query is lazy, so Count and ElementAt enumerate it again on each
                    // pass. For example, HTML keys {A, B} and instrument keys {B} leave only A to
                    // add.
                    var val = except.ElementAt(i);
                    object lib;
                    if (dictHTML.TryGetValue(val, out lib))
                    {
                        // For a module found in folder "Foo", the argument becomes
                        // "-iFoo/Foo.xml", the folder's own XML file.
                        string addonLib = string.Format("-i{0}/{0}.xml", lib);
                        handler.EditModule(addonLib, string.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
        }

        /// <summary>
        /// Walks every module entry under InstrumentConfig in the default components file and logs
        /// each entry whose Version differs from the expected one. It only reads, and returns true.
        /// </summary>
        public static bool ValidateComponentVersionEx(Hashtable assemblyList)
        {
            string filePath = string.Format("{0}/Bin/AcquityComponents.xml", Utilities.ICSInstallDir);

            try
            {
                File.SetAttributes(filePath, FileAttributes.Normal);
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(filePath);

                    XmlNodeList nodeList = xmlDoc.SelectNodes(@"//InstrumentConfig");
                    if (nodeList != null)
                    {
                        foreach (XmlNode instrumentNode in nodeList)
                        {
                            foreach (XmlNode instrumentNodeChild in instrumentNode.ChildNodes)
                            {
                                string instrumentName = instrumentNodeChild.Name;
                                // The grandchildren are the per-instrument entries, such as the
                                // client and server blocks. Entries without both Module and
                                // Version elements are skipped.
                                foreach (XmlNode moduleVersion in instrumentNodeChild.ChildNodes)
                                {
                                    // The string indexer returns the first child element with that
                                    // name, or null, so text nodes and comments are passed over
                                    // without error.
                                    XmlElement module = moduleVersion["Module"];
                                    if (module != null)
                                    {
                                        XmlElement version = moduleVersion["Version"];
                                        if (version != null)
                                        {
                                            string moduleClient = module.InnerText;
                                            Version versionClient = new Version(version.InnerText);

                                            string clientAssemblyFullName = string.Format("{0}.dll", moduleClient);
                                            Version assemblyVersionClient = new Version();

                                            // Acquity specific code.
                                            if (clientAssemblyFullName.ToUpper() == "TALRELOR.ACQUITY.MSDETECTOR.DLL" ||
                                                clientAssemblyFullName.ToUpper() == "TALRELOR.ACQUITY.REMOTEMS.DLL")
                                            {
                                                // For these two special modules, the expected
                                                // version is the installed cache version equal to
                                                // the stored one, and otherwise it stays at 0.0.
                                                var versions = GACUtilEx.GetAssemblyVersions(clientAssemblyFullName);
                                                foreach (Version ver in versions)
                                                {
                                                    if (ver.CompareTo(versionClient) == 0)
                                                    {
                                                        assemblyVersionClient = ver;
                                                        break;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Unlike ValidateInstrumentConfigVersion, there is
                                                // no fallback to the cache here. A module missing
                                                // from assemblyList is compared against 0.0 and so
                                                // is logged as wrong unless it stores "0.0".
                                                if (assemblyList.ContainsKey(clientAssemblyFullName))
                                                {
                                                    assemblyVersionClient = new Version(assemblyList[clientAssemblyFullName].ToString());
                                                }
                                            }
                                            // End of Acquity specific code.

                                            if (versionClient.CompareTo(assemblyVersionClient) != 0)
                                            {
                                                // The message combines instrument and assembly, for
                                                // example "Foo: Bar.dll".
                                                Logger.WriteToAllLogsEx(string.Format(Program.ResourceManager.GetString("ICI_Error_Incorrect_Config_Components"), string.Format("{0}: {1}", instrumentName, clientAssemblyFullName)));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception exx)
                {
                    // One malformed Version text ends the walk for all entries that follow.
                    Logger.WriteToErrorLog(exx.Message);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Compares each CommonForms entry in the named components file with assemblyList and logs
        /// those whose stored Version differs. Entries without a Version, without a Module, or not
        /// in the list are not checked.
        /// </summary>
        public static bool ValidateConsoleComponentVersion(Hashtable assemblyList, string componentsXml)
        {
            string filePath = string.Format("{0}/Bin/{1}", Utilities.ICSInstallDir, componentsXml);

            try
            {
                File.SetAttributes(filePath, FileAttributes.Normal);
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(filePath);

                    XmlNodeList nodeList = xmlDoc.SelectNodes(@"//CommonForms");

                    //Load private assemblies
                    if (nodeList != null)
                    {
                        foreach (XmlNode commonFormsNode in nodeList)
                        {
                            foreach (XmlNode item in commonFormsNode.ChildNodes)
                            {
                                XmlNode formVersionNode = item.SelectSingleNode("Version");
                                if (formVersionNode != null)
                                {
                                    Version formVersion = new Version(formVersionNode.InnerText);

                                    XmlNode moduleNode = item.SelectSingleNode("Module");
                                    if (moduleNode != null)
                                    {
                                        string module = moduleNode.InnerText;
                                        if (assemblyList.Contains(String.Format("{0}.dll", module)))
                                        {
                                            Version newVersion = new Version(assemblyList[String.Format("{0}.dll", module)].ToString());
                                            string name = item.Name;
                                            string assemblyName = string.Format("{0}.dll", module);

                                            if (formVersion.CompareTo(newVersion) != 0)
                                            {
                                                // The message gives the entry element name and its
                                                // DLL, for example "Foo: Bar.dll", together with the
                                                // components file name.
                                                Logger.WriteToAllLogsEx(string.Format(Program.ResourceManager.GetString("ICI_Error_Incorrect_Config_Components_Ex"), string.Format("{0}: {1}", name, assemblyName), componentsXml));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception exx)
                {
                    Logger.WriteToErrorLog(exx.Message);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Same walk and rules as the one-argument ValidateComponentVersionEx, but for a named file
        /// under Bin, with messages that also carry the file name.
        /// </summary>
        public static bool ValidateComponentVersionEx(Hashtable assemblyList, string componentsXml)
        {
            string filePath = string.Format("{0}/Bin/{1}", Utilities.ICSInstallDir, componentsXml);

            try
            {
                File.SetAttributes(filePath, FileAttributes.Normal);
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(filePath);

                    XmlNodeList nodeList = xmlDoc.SelectNodes(@"//InstrumentConfig");
                    if (nodeList != null)
                    {
                        foreach (XmlNode instrumentNode in nodeList)
                        {
                            foreach (XmlNode instrumentNodeChild in instrumentNode.ChildNodes)
                            {
                                string instrumentName = instrumentNodeChild.Name;
                                foreach (XmlNode moduleVersion in instrumentNodeChild.ChildNodes)
                                {
                                    XmlElement module = moduleVersion["Module"];
                                    if (module != null)
                                    {
                                        XmlElement version = moduleVersion["Version"];
                                        if (version != null)
                                        {
                                            string moduleClient = module.InnerText;
                                            Version versionClient = new Version(version.InnerText);

                                            string clientAssemblyFullName = string.Format("{0}.dll", moduleClient);
                                            Version assemblyVersionClient = new Version();

                                            // Acquity specific code.
                                            if (clientAssemblyFullName.ToUpper() == "TALRELOR.ACQUITY.MSDETECTOR.DLL" ||
                                                clientAssemblyFullName.ToUpper() == "TALRELOR.ACQUITY.REMOTEMS.DLL")
                                            {
                                                // These two module names use the exact-match search
                                                // over the installed cache versions. Every other
                                                // module is checked only against assemblyList.
                                                var versions = GACUtilEx.GetAssemblyVersions(clientAssemblyFullName);
                                                foreach (Version ver in versions)
                                                {
                                                    if (ver.CompareTo(versionClient) == 0)
                                                    {
                                                        assemblyVersionClient = ver;
                                                        break;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                if (assemblyList.ContainsKey(clientAssemblyFullName))
                                                {
                                                    assemblyVersionClient = new Version(assemblyList[clientAssemblyFullName].ToString());
                                                }
                                            }
                                            // End of Acquity specific code.

                                            if (versionClient.CompareTo(assemblyVersionClient) != 0)
                                            {
                                                Logger.WriteToAllLogsEx(string.Format(Program.ResourceManager.GetString("ICI_Error_Incorrect_Config_Components_Ex"), string.Format("{0}: {1}", instrumentName, clientAssemblyFullName), componentsXml));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception exx)
                {
                    Logger.WriteToErrorLog(exx.Message);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Opens a specified file and replaces all occurrences of the specified searchString
        /// with a new specified replace string. The file given must be able to accomodate
        /// this replacement. If the specified replace string contains the searchString, 
        /// it will only do the search 1 pass of the file.
        /// </summary>
        /// <param name="file">Valid string path to file</param>
        /// <param name="searchString">searchString to find in string of file string</param>
        /// <param name="replace">String to replace the find string occurrences with</param>
        public static void ReplaceTextInFile(string file, string searchString, string replace)
        {
            // Only existing files are changed. Any exception, such as a locked file or one that
            // cannot be written, is swallowed without a log entry.
            try
            {
                if (File.Exists(file))
                {

                    // Clearing the read-only flag lets WriteAllText overwrite the file.
                    File.SetAttributes(file, FileAttributes.Normal);
                    // Open the file in unicode mode
                    string outputContent = File.ReadAllText(file, System.Text.Encoding.Unicode).Replace(searchString, replace);

                    // Write the contents back in the same way
                    File.WriteAllText(file, outputContent, System.Text.Encoding.Unicode);

                    // The message is printed even when the search string did not occur and the
                    // file was only rewritten unchanged.
                    Console.WriteLine(string.Format("Replaced {0} with {1}", searchString, replace));
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Try to read  the product name from source seupt xml.
        /// </summary>
        /// <param name="srcXml">Source XML to obtain Product name from</param>
        /// <param name="icsShortName">ICSShortName to use for the Xpath querry</param>
        /// <returns>Returns product name else returns string.Empty on error.</returns>
        public static string ReadProductName(string srcXml, string icsShortName)
        {
            // Returns an empty string when the file cannot be loaded, when no Instrument has the
            // given type attribute, or on any other error.
            string retVal = System.String.Empty;

            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(srcXml);
                // Only the first Instrument whose type attribute equals icsShortName exactly is
                // used, and its ProductName text is returned.
                XmlNode productName = xmlDoc.SelectSingleNode(string.Format("//Instrument[@type='{0}']/ProductName", icsShortName));
                if (productName != null)
                    retVal = productName.InnerText;
            }
            catch (Exception ex)
            {
            }

            return retVal;
        }

        /// <summary>
        /// Compares timestamp of two files indicated by path
        /// </summary>
        /// <param name="path1">First file</param>
        /// <param name="path2">Secod file</param>
        /// <returns>&lt;0 path1 earlier than path2. 0 path1=path2. &gt;0 path1 later than path2</returns>
        public static int CompareTimeStamp(string path1, string path2)
        {
            // Starting at 0 means any exception is reported the same way as equal timestamps.
            int retVal = 0;

            try
            {
                System.IO.FileInfo fi1 = new System.IO.FileInfo(path1);
                System.IO.FileInfo fi2 = new System.IO.FileInfo(path2);

                // FileInfo does not throw for a missing file. It reports a fixed earliest
                // placeholder time instead, so a missing file compares as earlier than any
                // existing one.
                System.DateTime dt1 = fi1.LastWriteTime;
                System.DateTime dt2 = fi2.LastWriteTime;

                // DateTime.CompareTo gives only the sign of the difference, for example -1 when
                // path1 was written before path2.
                retVal = dt1.CompareTo(dt2);
            }
            catch (Exception err)
            {
            }

            return retVal;
        }


        /// <summary>
        /// When remove is true, first deletes InstrumentConfig entries whose modules are not in
        /// assemblyList. Then, for each installed product, it passes module include arguments to
        /// ModuleHandler.EditModule for the components file and the loader file. Failures in either
        /// phase are logged, and a failure in the first phase does not stop the second.
        /// </summary>
        public static void AddRemoveModulesConfig(Hashtable assemblyList, bool remove)
        {
            if (remove)
            {
                try
                {
                    ModuleHandler handler = new ModuleHandler();
                    ArrayList incorrectModules;
                    // GetUnusedModules returns instrument element names, and RemoveModule reloads
                    // and saves the components file once for each name.
                    ArrayList unusedModules = GetUnusedModules(assemblyList, out incorrectModules);
                    foreach (var module in unusedModules)
                    {
                        RemoveModule((string)module);
                    }

                }
                catch (Exception exx)
                {
                    Logger.WriteToErrorLog(exx.Message);
                }
            }

            try
            {
                ModuleHandler handler = new ModuleHandler();
                AcquityModuleConfig.XmlFileUpdater updater = new AcquityModuleConfig.XmlFileUpdater();
                // The same product source is used as in ValidateInstrumentConfigVersion, but here
                // every product with a non-empty namespace is handled, without a skip list.
                IDictionary<object, object> productsHashTable = Utilities.GetInstalledProducts();
                foreach (KeyValuePair<object, object> product in productsHashTable)
                {
                    string nameSpace = product.Value as string;

                    if (!string.IsNullOrEmpty(nameSpace))
                    {
                        // The default include argument names the product's own file, for example
                        // namespace "Foo" gives "-iFoo/Foo.xml".
                        string libName = string.Format("-i{0}/{0}.xml", nameSpace);
                        handler.SetFile(Utilities.ICSInstalledDir, @"Bin/AcquityComponents.xml");

                        // WinLog+ check for "wprep"
                        if (nameSpace.ToUpper() == "WPREP")
                        {
                            // The namespace value "wprep" in any case keeps its folder but uses
                            // the file WPC.xml, for example "-iwprep/WPC.xml".
                            libName = string.Format("-i{0}/{1}.xml", nameSpace, "WPC");
                        }
                        handler.EditModule(libName, string.Empty);

                        // The same argument is then applied to the loader file with DoLoader set,
                        // and the flags are cleared right after so that the later calls run in the
                        // default mode.
                        handler.SetFile(Utilities.ICSInstalledDir, @"Bin/AutoLoader.xml");
                        handler.DoLoader = true;
                        handler.EditModule(libName, string.Empty);
                        handler.DoLoader = false;
                        handler.DoCustomForms = false;

                        // The handler is pointed back at the components file before the
                        // product-specific calls below.
                        handler.SetFile(Utilities.ICSInstalledDir, @"Bin/AcquityComponents.xml");

                        // this is required for all AMID & QuaMEx products.  
                        // All Acquity products have the module in the AcquityComponents.XML file
                        // so lets filter the ones we want

                        switch (nameSpace)
                        {
                            // The switch matches the namespace exactly and case-sensitively,
                            // unlike the wprep check above. Namespaces with no case get only the
                            // two calls above.
                            case "ACQ-BSM":

                                libName = @"-i{0}/{1}.xml";
                                libName = string.Format(libName, nameSpace, "ACQ-BOTTLES");
                                handler.EditModule(libName, string.Empty);
                                break;
                            case "ACQ-nBSM":

                                handler.DoLoader = false;
                                // For these cases the product's own file is applied again with
                                // DoCustomForms set, and then the flags are reset before the
                                // shared files are added.
                                handler.DoCustomForms = true;
                                libName = @"-i{0}/{0}.xml";
                                libName = string.Format(libName, nameSpace);
                                handler.EditModule(libName, string.Empty);

                                handler.DoLoader = false;
                                handler.DoCustomForms = false;
                                libName = @"-i{0}/{1}.xml";
                                libName = string.Format(libName, nameSpace, "ACQ-BOTTLES");
                                handler.EditModule(libName, string.Empty);
                                break;
                            case "ACQ-SM":

                                libName = @"-i{0}/{1}.xml";
                                libName = string.Format(libName, nameSpace, "ACQ-COLUMN");
                                handler.EditModule(libName, string.Empty);
                                libName = @"-i{0}/{1}.xml";
                                libName = string.Format(libName, nameSpace, "ACQ-SAMPLEORGANIZER");
                                handler.EditModule(libName, string.Empty);
                                break;
                            case "ACQ-nSM":

                                handler.DoLoader = false;
                                handler.DoCustomForms = true;
                                libName = @"-i{0}/{0}.xml";
                                libName = string.Format(libName, nameSpace);
                                handler.EditModule(libName, string.Empty);

                                handler.DoLoader = false;
                                handler.DoCustomForms = false;
                                libName = @"-i{0}/{1}.xml";
                                libName = string.Format(libName, nameSpace, "ACQ-COLUMN");
                                handler.EditModule(libName, string.Empty);
                                libName = @"-i{0}/{1}.xml";
                                libName = string.Format(libName, nameSpace, "ACQ-SAMPLEORGANIZER");
                                handler.EditModule(libName, string.Empty);
                                break;
                            case "ACQ-ccBSM":

                                libName = @"-i{0}/{1}.xml";
                                libName = string.Format(libName, nameSpace, "ACQ-CCBOTTLES");
                                handler.EditModule(libName, string.Empty);
                                break;
                            case "ACQ-ELSD":

                                libName = @"-i{0}/{1}.xml";
                                libName = string.Format(libName, nameSpace, "W2420");
                                handler.EditModule(libName, string.Empty);
                                libName = @"-i{0}/{1}.xml";
                                libName = string.Format(libName, nameSpace, "W2424");
                                handler.EditModule(libName, string.Empty);
                                break;
                            case "ACQ-HDX":

                                libName = @"-i{0}/{1}.xml";
                                libName = string.Format(libName, nameSpace, "ACQ-SAMPLEORGANIZER");
                                handler.EditModule(libName, string.Empty);

                                // This is special case for EH module we need to pass on the column calibration app xml file to load the HDX Sequence Designer.
                                libName = @"-i{0}/{1}.xml";
                                libName = string.Format(libName, nameSpace, "ACQ-COLUMN");
                                handler.EditModule(libName, string.Empty);
                                break;

                            case "ACQ-QSM":

                                libName = @"-i{0}/{1}.xml";
                                libName = string.Format(libName, nameSpace, "ACQ-BOTTLES");
                                handler.EditModule(libName, string.Empty);
                                break;
                            case "ACQ-FTN":

                                libName = @"-i{0}/{1}.xml";
                                libName = string.Format(libName, nameSpace, "ACQ-COLUMNFTN");
                                handler.EditModule(libName, string.Empty);
                                libName = @"-i{0}/{1}.xml";
                                libName = string.Format(libName, nameSpace, "ACQ-SAMPLEORGANIZERFTN");
                                handler.EditModule(libName, string.Empty);
                                break;
                            case "ACQ-PSM":

                                // This case merges a fragment file from the HTML folder into the
                                // CommonForms element of the components file through
                                // XmlFileUpdater in Add mode, instead of going through
                                // ModuleHandler.
                                updater.XmlDocumentPath = Path.Combine(Utilities.ICSInstalledDir, @"Bin/AcquityComponents.xml");
                                updater.Mode = AcquityModuleConfig.XmlFileUpdater.UpdateMode.Add;
                                updater.XmlFragmentPath = Path.Combine(Utilities.ICSInstalledDir, @"HTML/ACQ-PSM/PATROL.xml");
                                updater.XPath = "/AcquityComponents/CommonForms";

                                // Update runs only when Ready reports true. Otherwise the case
                                // does nothing and logs nothing.
                                if (updater.Ready())
                                {
                                    updater.Update();
                                }
                                break;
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
        /// Sorts the InstrumentConfig entries of the default components file against assemblyList.
        /// Instruments with a module missing from the list are returned as unused, and instruments
        /// with a listed module at another version go into incorrectList.
        /// </summary>
        public static ArrayList GetUnusedModules(Hashtable assemblyList, out ArrayList incorrectList)
        {
            string filePath = string.Format("{0}/Bin/AcquityComponents.xml", Utilities.ICSInstallDir);
            ArrayList unusedModules = new ArrayList();
            ArrayList incorrectModules = new ArrayList();

            try
            {
                File.SetAttributes(filePath, FileAttributes.Normal);
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(filePath);

                    XmlNodeList nodeList = xmlDoc.SelectNodes(@"//InstrumentConfig");
                    if (nodeList != null)
                    {
                        foreach (XmlNode instrumentNode in nodeList)
                        {
                            foreach (XmlNode instrumentNodeChild in instrumentNode.ChildNodes)
                            {
                                string instrumentName = instrumentNodeChild.Name;
                                foreach (XmlNode moduleVersion in instrumentNodeChild.ChildNodes)
                                {
                                    XmlElement module = moduleVersion["Module"];
                                    if (module != null)
                                    {
                                        XmlElement version = moduleVersion["Version"];
                                        if (version != null)
                                        {
                                            string moduleClient = module.InnerText;
                                            Version versionClient = new Version(version.InnerText);
                                            string clientAssemblyFullName = string.Format("{0}.dll", moduleClient);
                                            // Keys are looked up as "<Module>.dll" and compared
                                            // with the stored Version, counting missing parts.
                                            if (assemblyList.ContainsKey(clientAssemblyFullName))
                                            {
                                                Version assemblyVersionClient = new Version(assemblyList[clientAssemblyFullName].ToString());
                                                if (versionClient.CompareTo(assemblyVersionClient) != 0)
                                                {
                                                    // An instrument is added once for each mismatched
                                                    // entry, so one with both client and server wrong
                                                    // appears twice.
                                                    incorrectModules.Add(instrumentName);
                                                }
                                            }
                                            else
                                            {
                                                unusedModules.Add(instrumentName);
                                                // Break ends the walk of this instrument's entries,
                                                // so an instrument already added here is not
                                                // examined further.
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception exx)
                {
                    Logger.WriteToErrorLog(exx.Message);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
            // Both lists hold whatever was gathered before an error, because the catches only log.
            incorrectList = incorrectModules;
            return unusedModules;
        }

        /// <summary>
        /// Deletes the named instrument element from InstrumentConfig in the default components
        /// file, and saves only if that element existed.
        /// </summary>
        public static void RemoveModule(string module)
        {
            string filePath = string.Format("{0}/Bin/AcquityComponents.xml", Utilities.ICSInstallDir);

            try
            {
                File.SetAttributes(filePath, FileAttributes.Normal);
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(filePath);

                    // The query is relative to the root element, so only an InstrumentConfig that
                    // is a direct child of the root is searched, and only the first one.
                    XmlNode nodeAll = xmlDoc.DocumentElement.SelectSingleNode(@"InstrumentConfig");
                    if (nodeAll != null)
                    {
                        // The module text is used directly as an XPath step, so it must be a valid
                        // element name. For example "Foo" selects the direct child element named
                        // Foo.
                        XmlNode nodeChild = nodeAll.SelectSingleNode(module);
                        if (nodeChild != null)
                        {
                            nodeAll.RemoveChild(nodeChild);
                            xmlDoc.Save(filePath);
                        }

                    }
                }
                catch (Exception exx)
                {
                    Logger.WriteToErrorLog(exx.Message);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
        }


        /// <summary>
        /// deploy firmware from source to destination
        /// 
        /// Note: The NamSpace should be sent in from the client apps.
        /// </summary>
        public void DeployFirmware(string workingDir, string name)
        {
            // Populate the Firmware List
            PopulateFirmwareList(workingDir);
            // PopulateFirmwareList fills the shared FirmwareList first. Any product whose
            // ShortName, meaning its flash file name, equals name ignoring case is then marked
            // Selected when its version is not older than the installed copy.
            foreach (Product product in FirmwareList.Values)
            {
                if (name.ToLower() == product.ShortName.ToLower())
                {
                    // Both header versions are parsed with Version, so header text that cannot be
                    // parsed throws to the caller of this method.
                    Version version = new Version(product.ProductVersion);

                    if (product.ProductInstalledVersion != null)
                    {
                        Version previousVersion = new Version(product.ProductInstalledVersion);
                        if (version.CompareTo(previousVersion) >= 0)
                        {
                            product.Selected = true;
                        }
                    }
                    else
                    {
                        product.Selected = true;
                    }
                }
            }

            // copy the firmware out to the install folder
            foreach (Product product in FirmwareList.Values)
            {
                // Every product with Selected set is copied, including ones marked by earlier
                // calls on the same instance, because the Product objects in FirmwareList keep
                // their flag.
                if (product.Selected)
                {
                    try
                    {
                        string sourceFileName = Path.GetFileName(product.SetupPath);
                        string destPath = Path.Combine(Utilities.ICSInstalledDir, "Firmware");

                        if (sourceFileName != null)
                        {
                            string destFileName = Path.Combine(destPath, sourceFileName);

                            // An existing target may be read-only, so its attributes are reset
                            // before File.Copy overwrites it.
                            if (File.Exists(destFileName))
                            {
                                File.SetAttributes(destFileName, FileAttributes.Normal);
                            }

                            if (!Directory.Exists(destPath))
                            {
                                Directory.CreateDirectory(destPath);
                            }

                            // Overwrite is true, so the installed flash file is replaced. A failed
                            // copy is printed and the loop goes on with the next product.
                            File.Copy(product.SetupPath, destFileName, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                }
            }
        }

        /// <summary>
        /// deploy firmware from source to destination
        /// </summary>
        public void DeployFirmware(string workingDir, ArrayList firmwareList)
        {
            // Populate the Firmware List
            PopulateFirmwareList(workingDir);
            // Same selection rule as the single-name overload, applied to each name in the list. A
            // name that matches no product is ignored without a message.
            foreach (string name in firmwareList)
            {
                foreach (Product product in FirmwareList.Values)
                {
                    if (name.ToLower() == product.ShortName.ToLower())
                    {
                        Version version = new Version(product.ProductVersion);

                        if (product.ProductInstalledVersion != null)
                        {
                            Version previousVersion = new Version(product.ProductInstalledVersion);
                            if (version.CompareTo(previousVersion) >= 0)
                            {
                                product.Selected = true;
                            }
                        }
                        else
                        {
                            product.Selected = true;
                        }
                    }
                }
            }

            // copy the firmware out to the install folder
            foreach (Product product in FirmwareList.Values)
            {
                if (product.Selected)
                {
                    try
                    {
                        string sourceFileName = Path.GetFileName(product.SetupPath);
                        string destPath = Path.Combine(Utilities.ICSInstalledDir, "Firmware");

                        if (sourceFileName != null)
                        {
                            string destFileName = Path.Combine(destPath, sourceFileName);

                            if (File.Exists(destFileName))
                            {
                                File.SetAttributes(destFileName, FileAttributes.Normal);
                            }

                            if (!Directory.Exists(destPath))
                            {
                                Directory.CreateDirectory(destPath);
                            }

                            File.Copy(product.SetupPath, destFileName, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Method used to Populate the FirmwareList
        /// </summary>
        /// <param name="directoryPath">Path to start the Directory listing for firmware</param>
        public void PopulateFirmwareList(string directoryPath)
        {
            try
            {
                // Walks directoryPath and its subdirectories and adds a Product to FirmwareList
                // for each ".sft" file, matched ignoring case. The version comes from the file's
                // FlashHeader.
                DirectoryInfo dir = new DirectoryInfo(directoryPath);

                // The DotNetFX folder holds no firmware
                if (string.Compare(dir.Name, Constants.StrDotNetFx, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    // Populate Firmware here, while we are examining the directory
                    Array.ForEach(Directory.GetFiles(directoryPath, "*.*"),
                        delegate (string filePath)
                        {
                            FileInfo fi = new FileInfo(filePath);
                            // The extension check ignores case, so "A.SFT" and "a.sft" are both
                            // read.
                            if (string.Compare(fi.Extension, ".sft", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                //submit the file to the reader to get the meat from flash file
                                FlashHeader fh = new FlashHeader(filePath);

                                //Create a new product object and assign the values
                                Product product = new Product();
                                // FlashHeader reads the name and version from the file itself. A
                                // file it cannot read throws, and then the catch below ends this
                                // directory's scan.
                                product.ProductName = fh.ProdName;
                                product.ProductVersion = fh.Version;
                                product.SetupPath = filePath;
                                // ShortName is the bare file name with its extension, for example
                                // "pump.sft". The DeployFirmware overloads compare their names
                                // against this value.
                                product.ShortName = Path.GetFileName(filePath);

                                // The installed version is read from a file of the same name in
                                // the Firmware folder of the install directory. Without one,
                                // ProductInstalledVersion stays unset.
                                string installedPath = Path.Combine(Utilities.ICSInstalledDir, Path.Combine("Firmware", fi.Name));
                                if (File.Exists(installedPath))
                                {
                                    FlashHeader existingFh = new FlashHeader(installedPath);
                                    product.ProductInstalledVersion = existingFh.Version;
                                }

                                // the short name is used as the product code
                                string productCode = product.ShortName;
                                product.ProductCode = productCode;

                                // Add it to the Firmware list
                                if (!FirmwareList.ContainsKey(productCode))
                                {
                                    // Keys are file names, so when several folders hold the same
                                    // file, the first one met wins. Files of a folder are read
                                    // before its subfolders, and Products added by earlier calls
                                    // stay in place.
                                    FirmwareList.Add(productCode, product);
                                }
                            }
                        }
                    );
                }



                // keep walking the directory path;
                Array.ForEach(Directory.GetDirectories(directoryPath),
                delegate (string path)
                {
                    // Recursion happens outside the name check, so subfolders of the skipped
                    // folder are still scanned. Any exception in a folder skips both its remaining
                    // files and its subfolders.
                    PopulateFirmwareList(path);
                }
                );
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Used to Add remove an element to the checksum XML, used for validation
        /// </summary>
        /// <param name="element">xml node to add/remove</param>
        /// <param name="type">Attribute for the xmlNode</param>
        /// <param name="dir">Element for cks in the node</param>
        /// <param name="cks">InnerText value for cks node</param>
        /// <param name="add">True to add else false to remove from the xml</param>
        public static void AddRemoveChecksumEntry(string element, string type, string dir, string cks, bool add)
        {
            // Adds or removes an entry in the checksum file. Entries are direct children of the
            // root element, found by their type attribute.
            try
            {
                // The file is looked for first in ICSInstallDir, then in ICSInstalledDir, then in
                // a fixed folder under Program Files. The last path is used even if it does not
                // exist, and then SetAttributes throws and the error is logged.
                string filePath = Path.Combine(Utilities.ICSInstallDir, "ICSChecksum.xml");

                if (!File.Exists(filePath))
                {
                    filePath = Path.Combine(Utilities.ICSInstalledDir, "ICSChecksum.xml");
                }

                if (!File.Exists(filePath))
                {
                    //Fall back to the Program Files folder
                    string programFilesDir = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), "Talrelor Instruments");
                    filePath = Path.Combine(programFilesDir, "ICSChecksum.xml");
                }

                File.SetAttributes(filePath, FileAttributes.Normal);

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(filePath);

                XmlNode checksumList = xmlDoc.DocumentElement;
                // The query matches a direct child of the root with any element name whose type
                // attribute equals type. For example, type "Foo" gives "*[@type='Foo']".
                string findData = string.Format("*[@type='{0}']", type);

                if (checksumList != null)
                {
                    XmlNode checksumNode = checksumList.SelectSingleNode(findData);
                    if (checksumNode == null)
                    {
                        if (add)
                        {
                            // A new entry gets the element name passed in, Installed "1", and one
                            // cks child that holds the dir attribute and the checksum text.
                            XmlElement checksumElement = xmlDoc.CreateElement(element);
                            checksumElement.SetAttribute("type", type);
                            checksumElement.SetAttribute("Installed", "1");

                            XmlElement checksumElementChild = xmlDoc.CreateElement("cks");
                            checksumElementChild.SetAttribute("dir", dir);
                            checksumElementChild.InnerText = cks;
                            checksumElement.AppendChild(checksumElementChild);

                            // The entry is appended to the first Checksum element in the file. If
                            // there is none, the file is saved unchanged.
                            XmlNode xmlNode = xmlDoc.SelectSingleNode("//Checksum");
                            if (xmlNode != null)
                            {
                                xmlNode.AppendChild(checksumElement);
                            }
                            xmlDoc.Save(filePath);
                        }
                    }
                    else
                    {
                        if (!add)
                        {
                            if (checksumNode.Attributes != null)
                            {
                                // The entry must have an Installed attribute. Otherwise this line
                                // throws and the error is logged. After the flag is set, the whole
                                // entry is removed from the root and saved.
                                checksumNode.Attributes["Installed"].Value = "0";
                                checksumList.RemoveChild(checksumNode);
                                xmlDoc.Save(filePath);
                            }
                        }
                        else
                        {
                            if (checksumNode.Attributes != null)
                            {
                                // Adding to an existing entry marks it Installed again, but keeps
                                // its element name and any cks children it already has.
                                checksumNode.Attributes["Installed"].Value = "1";
                            }

                            XmlElement checksumElement = xmlDoc.CreateElement("cks");
                            checksumElement.SetAttribute("dir", dir);
                            checksumElement.InnerText = cks;

                            bool alreadyExists = false;
                            foreach (XmlNode item in checksumNode.ChildNodes)
                            {
                                // A cks child counts as a duplicate only when both its text and
                                // its dir attribute match. A child without a dir attribute throws
                                // here, and the error is logged.
                                if (item.Attributes != null && (item.InnerText == checksumElement.InnerText && item.Attributes["dir"].Value == checksumElement.Attributes["dir"].Value))
                                {
                                    alreadyExists = true;
                                    break;
                                }
                            }
                            if (!alreadyExists)
                            {
                                checksumNode.AppendChild(checksumElement);
                            }
                            xmlDoc.Save(filePath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the stack trace of the exception is logged, not its message.
                Logger.WriteToErrorLog(ex.StackTrace);
            }
        }
      
        /// <summary>
        /// Maps flash file names to Product objects. The firmware methods fill it and read it on
        /// the same instance, and entries are never removed, so results from one call carry over to
        /// the next.
        /// </summary>
        public IDictionary<object, object> FirmwareList
        {
            get { return _firmwareList; }
            set { _firmwareList = value; }
        }
        /// <summary>
        /// The dictionary is created with each instance, so every FileUtil object starts with an
        /// empty firmware list.
        /// </summary>
        private IDictionary<object, object> _firmwareList = new Dictionary<object, object>();
    }
}
