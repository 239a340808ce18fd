/*
 * Performs the XML edits behind the command-line tool. It pulls one section of a fragment file
 * found under the root's HTML folder and inserts or removes it in a shared component file, writes
 * or removes the component file's version element, and merges or strips assembly binding redirects
 * in a .NET config file. setFile has to run first so that ComponentFile and InstrumentPath point
 * at the target root. The public flags doLoader and doCustomForms, set by the caller, choose which
 * section EditModule reads and writes, and instrumentType overrides the instrument name taken from
 * the fragment's root. Each edit loads its documents fresh and saves them back in place, so
 * successive calls see each other's changes.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace AcquityModuleConfig
{
    public class ModuleHandler
    {
        private enum action
        {
            noop, insert, remove
        }

        /// <summary>
        /// When true, EditPolicy and EditModule print each step and each skipped case; otherwise
        /// most failures only show in the return code.
        /// </summary>
        private bool debugOutput;
        /// <summary>
        /// EditModule checks doLoader before doCustomForms, so when both are set only the loader
        /// sections are touched; doPolicy is read only by the caller.
        /// </summary>
        public bool doLoader;
        public bool doCustomForms;
        public bool doPolicy;

        /// <summary>
        /// ComponentFile is the XML file being edited, and InstrumentPath is the folder prefix for
        /// fragment files; only setFile assigns them.
        /// </summary>
        public string ComponentFile;
        private string partialInstrumentPath = @"HTML/";
        private string InstrumentPath;
        public string MicrosoftMachinePolicyFile = null;
        /// <summary>
        /// EditPolicy sets this to the fragment file path taken from its switch argument, with
        /// quotes removed.
        /// </summary>
        public string TalrelorMachinePolicyFragment = null;
        public string instrumentType;

        public ModuleHandler()
        {
            debugOutput = false;
        }

        public void setDebug(bool Output)
        {
            debugOutput = Output;
        }

        public void close()
        {
            if (debugOutput == true)
            {
                Console.WriteLine("=================================================================================");
            }
        }

        /// <summary>
        /// Removes every leading and trailing double quote when either end has one, so ""a""
        /// becomes a and "C:\My becomes C:\My; input with no quote at either end is returned
        /// unchanged.
        /// </summary>
        public string TrimQuotes(string input)
        {
            string retString = input;
            if (retString.StartsWith("\"") || retString.EndsWith("\""))
            {
                retString = retString.TrimStart('\"');
                retString = retString.TrimEnd('\"');
            }
            return retString;
        }

        /// <summary>
        /// Also reports a quote that was opened but not closed, which the caller uses to join the
        /// next argument; a lone quote character counts as closed because it both starts and ends
        /// the string.
        /// </summary>
        public string TrimQuotes(string input, out bool incompleteQuote)
        {
            incompleteQuote = false;
            if (input.StartsWith("\"") && !input.EndsWith("\""))
            {
                incompleteQuote = true;
            }
            return TrimQuotes(input);
        }



        /// <summary>
        /// Joins with forward slashes whatever separators the arguments use: root C:\inst with
        /// Bin/AutoLoader.xml gives ComponentFile C:\inst/Bin/AutoLoader.xml and InstrumentPath
        /// C:\inst/HTML/.
        /// </summary>
        public void setFile(string systemRoot, string partialComponentsFile)
        {
            ComponentFile = systemRoot + "/" + partialComponentsFile;
            InstrumentPath = systemRoot + "/" + partialInstrumentPath;
        }

        /// <summary>
        /// Sets the text of the root's VersionString child, or creates one when it is missing. When
        /// the document root lacks the name used in the queries, nothing is written. Load throws if
        /// ComponentFile is missing, and the exception is not caught here.
        /// </summary>
        public void InsertVersion( string versionString )
        {
            XmlDocument componentDoc = new XmlDocument();
            componentDoc.Load(ComponentFile);

            XmlNode versionNode = componentDoc.SelectSingleNode("/AcquityComponents/VersionString");
            if (versionNode != null)
            {
                versionNode.InnerText = versionString;
                componentDoc.Save(ComponentFile);
            }
            else
            {
                versionNode = componentDoc.SelectSingleNode("/AcquityComponents");
                if (versionNode != null)
                {
                    XmlElement versionElement = componentDoc.CreateElement("VersionString");
                    versionElement.InnerText = versionString;
                    // PrependChild places the new version ahead of all other root children.
                    versionNode.PrependChild(versionElement);
                    componentDoc.Save(ComponentFile);
                }
            }
        }

        /// <summary>
        /// Removes only the first VersionString under the root, and saves only when one was found.
        /// </summary>
        public void RemoveVersion()
        {
            XmlDocument componentDoc = new XmlDocument();
            componentDoc.Load(ComponentFile);

            XmlNode rootNode = componentDoc.SelectSingleNode("/AcquityComponents");
            if (rootNode != null)
            {
                XmlNode existingVersionNode = rootNode.SelectSingleNode("VersionString");
                if (existingVersionNode != null)
                {
                    rootNode.RemoveChild(existingVersionNode);
                    componentDoc.Save(ComponentFile);
                }
            }

        }

        /// <summary>
        /// Merges or removes binding redirects in MicrosoftMachinePolicyFile, using a fragment file
        /// named by a -pi or -pr switch. On -pi, each dependentAssembly in the fragment replaces a
        /// config entry for the same assembly only when ReplaceWithFragment finds its redirect
        /// newer, and is added when no entry exists. On -pr, entries named in the fragment are
        /// deleted. Returns -1, before any change, on a bad switch, a missing file or a missing
        /// runtime node.
        /// </summary>
        public int EditPolicy(string policyFragment)
        {
            if (debugOutput)
            {
                Console.WriteLine("Editing policy: \"{0}\" with {1}", MicrosoftMachinePolicyFile, policyFragment);
            }
            
            const string xNs = "urn:schemas-microsoft-com:asm.v1";
          
            //First some file checks
            if (!(policyFragment.StartsWith("-pi") || policyFragment.StartsWith("-pr")))
            {
                Console.WriteLine("Bad command line");
                return -1;
            }

            
            // Everything after the three-letter switch is the fragment path.
            TalrelorMachinePolicyFragment = policyFragment.Substring(3);
            TalrelorMachinePolicyFragment = TrimQuotes(TalrelorMachinePolicyFragment);

            if (!File.Exists(MicrosoftMachinePolicyFile))
            {
                Console.WriteLine("Cannot find Microsoft policy file");
                return -1;
            }

            if (!File.Exists(TalrelorMachinePolicyFragment))
            {
                Console.WriteLine("Cannot find Fabrikam policy fragment file");
                return -1;
            }

            //Load the Microsoft policy file
            XmlDocument microsoftPolicyDoc = new XmlDocument();
            microsoftPolicyDoc.Load(MicrosoftMachinePolicyFile);
            XmlNamespaceManager xmlNsManager = new XmlNamespaceManager(microsoftPolicyDoc.NameTable);
            xmlNsManager.AddNamespace(string.Empty, xNs); //used external declarations
            microsoftPolicyDoc.CreateNavigator();
            
            // An unprefixed name in XPath matches only elements outside any namespace, so runtime
            // is found that way, while its assemblyBinding children need the prefix bound below.
            XmlNode runtimeNode = microsoftPolicyDoc.SelectSingleNode("//runtime");
            if (runtimeNode == null)
            {
                Console.WriteLine("Cannot find runtime node of Microsoft policy file");
                return -1;
            }
            
            //Load the policy fragment
            XPathDocument fragmentXPathDoc = new XPathDocument(TalrelorMachinePolicyFragment);
            XPathNavigator fragmentNav = fragmentXPathDoc.CreateNavigator(); //will be used later

            //Get a namespace manager to deal with the fragment
            XmlNamespaceManager policyNsManager = new XmlNamespaceManager(fragmentNav.NameTable);
            // wat is bound to the assembly binding namespace so that XPath can reach elements
            // declared in that default namespace, which plain names cannot select.
            policyNsManager.AddNamespace("wat", xNs);

            //Does the Microsoft policy file have an assembly binding node?
            XmlNode assemblyBindingNode = runtimeNode.SelectSingleNode("wat:assemblyBinding", policyNsManager);            
            // A missing assemblyBinding is created under runtime before the switch is checked, so
            // even a -pr run can add an empty one that is then saved.
            if (assemblyBindingNode == null)
            {
                assemblyBindingNode = microsoftPolicyDoc.CreateElement("assemblyBinding", xNs);
                if (assemblyBindingNode == null)
                {
                    Console.WriteLine("Cannot find/create assyBinding node of Microsoft policy file");
                    return -1;
                }
                runtimeNode.AppendChild(assemblyBindingNode);
            }


            //Install new policy fragment into policy file --ASSUME: no overlap from previous fragments --don't want to break policy file
            if (policyFragment.StartsWith("-pi"))
            {
                XmlDocument fragmentDoc = new XmlDocument();
                fragmentDoc.Load(TalrelorMachinePolicyFragment);


                // The fragment's root element must be runtime, since this path starts from the
                // document node; each dependentAssembly needs an assemblyIdentity with name and a
                // bindingRedirect with newVersion.
                XmlNode fragmentBindingNode = fragmentDoc.SelectSingleNode(@"runtime/wat:assemblyBinding", policyNsManager); 
                XmlNodeList fragmentAssemblyNodes = fragmentBindingNode.SelectNodes(@"wat:dependentAssembly", policyNsManager);
                foreach (XmlNode dependentAssemblyNode in fragmentAssemblyNodes)
                {
                    XmlNode identityNode = dependentAssemblyNode.SelectSingleNode(@"wat:assemblyIdentity", policyNsManager);
                    string assemblyName = identityNode.Attributes["name"].InnerText;

                    XmlNode redirectNode = dependentAssemblyNode.SelectSingleNode(@"wat:bindingRedirect", policyNsManager);
                    string newVersion = redirectNode.Attributes["newVersion"].InnerText;


                    if ((!string.IsNullOrEmpty(assemblyName)) && (!string.IsNullOrEmpty(newVersion)))
                    {
                        // The predicate [..//@name='x'] matches a bindingRedirect whose
                        // dependentAssembly holds any name attribute equal to the assembly name,
                        // and the search covers every assemblyBinding in the file, not only
                        // assemblyBindingNode.
                        string query = string.Format("//runtime/wat:assemblyBinding/wat:dependentAssembly/wat:bindingRedirect[..//@name='{0}']",assemblyName);
                          
                        XmlNode existingRedirectNode = microsoftPolicyDoc.SelectSingleNode(query, policyNsManager);
                        
                        if(existingRedirectNode != null)
                        {
                            string existingVersion = existingRedirectNode.Attributes["newVersion"].InnerText;
                            bool replace = ReplaceWithFragment(newVersion, existingVersion);
                            if (replace)
                            {
                                // The whole dependentAssembly is swapped: it is removed from
                                // whichever parent held it, and a deep ImportNode copy is
                                // appended, since the fragment's nodes belong to another document.
                                XmlNode existingDependentAssemblyNode = existingRedirectNode.ParentNode;
                                existingDependentAssemblyNode.ParentNode.RemoveChild(existingDependentAssemblyNode);
                                XmlNode newDependentAssemblyNode = redirectNode.ParentNode;
                                assemblyBindingNode.AppendChild(microsoftPolicyDoc.ImportNode(newDependentAssemblyNode, true));
                            }
                        }
                        else
                        {
                            XmlNode newDependentAssemblyNode = redirectNode.ParentNode;
                            assemblyBindingNode.AppendChild(microsoftPolicyDoc.ImportNode(newDependentAssemblyNode, true));
                        }
                    }
                }
            }

            //Remove policy fragment from policy file
            if (policyFragment.StartsWith("-pr"))
            {
                // Every assemblyIdentity name under runtime in the fragment is read; for each,
                // only the first matching dependentAssembly directly under assemblyBindingNode is
                // removed, and other same-named entries stay.
                XPathNodeIterator itr = fragmentNav.Select("//runtime//wat:assemblyIdentity/@name", policyNsManager);
                while (itr.MoveNext())
                {
                    string name = itr.Current.Value;
                    if (!string.IsNullOrEmpty(name))
                    {
                        // remove the existing Target Node
                        string query = string.Format("wat:dependentAssembly[wat:assemblyIdentity/@name='{0}']",name);
                        XmlNode existingNode = assemblyBindingNode.SelectSingleNode(query, policyNsManager);
                        if (existingNode != null)
                        {
                            assemblyBindingNode.RemoveChild(existingNode);
                        }
                    }
                }
            }

            // The file is saved even when nothing changed.
            microsoftPolicyDoc.Save(MicrosoftMachinePolicyFile);
            return 0;
        }

        /// <summary>
        /// Returns true when the fragment's version is newer than the file's by major, then minor;
        /// build and revision are ignored, and equal versions give false. Each string needs at
        /// least two dot-separated integer parts, or the indexing or Convert.ToInt32 throws.
        /// </summary>
        public bool ReplaceWithFragment(string versionFrag, string versionFile)
        {
            bool retVal = false;

            string[] fragmentVersion = versionFrag.Split('.');
            string[] fileVersion = versionFile.Split('.');

            //XXX.YYY.ZZZZ.BBBB
            int fragmentMajor = System.Convert.ToInt32(fragmentVersion[0]);
            int fileMajor = System.Convert.ToInt32(fileVersion[0]);

            int fragmentMinor = System.Convert.ToInt32(fragmentVersion[1]);
            int fileMinor = System.Convert.ToInt32(fileVersion[1]);


            //
            // Start with Major,Minor
            //
            if (fragmentMajor > fileMajor)
            {
                retVal = true;
            }
            else if (fragmentMajor == fileMajor)
            {
                if (fragmentMinor > fileMinor)
                {
                    retVal = true;
                }
            }
            else
            {
                retVal = false;
            }

            return retVal;
        }

        // NOTE: this strips out and Replaces the config instrument and loaders
        // with the contents of updateFile
        public int EditModule(string modInfo, string versionString)
        {
            if (debugOutput)
            {
                Console.WriteLine(modInfo);
            }

            // The lowered copy is used only for the length check; the path keeps its case.
            string modData = modInfo.ToLower();
            string modFile = "";

            bool insertModule = modInfo.StartsWith("-i");
            bool removeModule = modInfo.StartsWith("-r");
            bool modifyUpdateFile = modInfo.StartsWith("-f");


            // make sure we have a valid file

            if ((modData.Length) > 2)
            {
                // A length of two or less is the switch alone with no path, which is rejected with
                // -1.
                modFile = InstrumentPath + modInfo.Substring(2);
            }
            else
            {
                if (debugOutput == true)
                {
                    Console.WriteLine("Invalid filename / switch combination.");
                }

                return -1;
            }

            if (File.Exists(modFile) == false)
            {
                if (debugOutput == true)
                {
                    Console.WriteLine("File not found: " + modFile);
                }
                return -1;
            }

            // Only insert and remove need the component file; -f edits the fragment alone.
            if (insertModule || removeModule)
            {
                if (File.Exists(ComponentFile) == false)
                {
                    if (debugOutput == true)
                    {
                        Console.WriteLine("File not found: " + ComponentFile);
                    }
                    return -1;
                }
            }

            // grab root docs
            XmlDocument fileDoc = new XmlDocument();
            fileDoc.Load(modFile);
            XmlNode root = fileDoc.DocumentElement;
            // The root element's name is the instrument name used to find matching sections: a
            // fragment rooted at <X> is stored as <X> under Instruments or InstrumentConfig.
            string instrumentName = root.Name;

            // user may provide instrument type explicitely.  Only case is for subordinate instrument names (like Synapt)
            if (instrumentType != null)
            {
                // expect /powerup/delimited.prm to have instrument type name = Synapt and a synaptHDMS2Q1501.xml
                // in instrument type the update element. This will allow proper delimited.prm handling of two device
                // names on two different devices.
                instrumentName = instrumentType;
            }

            // These hold the instrument's whole element, its optional loader element, and the
            // children of CustomForms; each one the mode does not use stays null.
            string instrumentInnerText = null;
            string loaderInnerText = null;
            string customFormsInnerText = null;

            // In loader mode, a fragment without Loader, Instruments or an entry for this
            // instrument returns 0, not -1, so the command loop in Main goes on to the next
            // command.
            if (doLoader) // if loader project is present
            {
                XmlNode loaderNode = root.SelectSingleNode("Loader");
                if (loaderNode == null)
                {
                    if (debugOutput)
                    {
                        Console.WriteLine("{0} contains no AutoLoader configuration", modFile);
                    }
                    return 0;
                }

                XmlNode instrumentsNode = loaderNode.SelectSingleNode("Instruments");
                if (instrumentsNode == null)
                {
                    if (debugOutput)
                    {
                        Console.WriteLine("{0} contains no AutoLoader Instrument configuration", modFile);
                    }
                    return 0;
                }

                XmlNode instrumentConfigNode = instrumentsNode.SelectSingleNode(instrumentName);
                if (instrumentConfigNode == null)
                {
                    if (debugOutput)
                    {
                        Console.WriteLine("{0} contains no AutoLoader Instrument configuration for {1}", modFile, instrumentName);
                    }
                    return 0;
                }

                instrumentInnerText = instrumentConfigNode.OuterXml;

                // A missing Loaders section or <name>Loader only leaves loaderInnerText null; the
                // instrument is still inserted, without a loader.
                XmlNode loadersNode = loaderNode.SelectSingleNode("Loaders");
                if (loadersNode == null)
                {
                    if (debugOutput)
                    {
                        Console.WriteLine("{0} contains no AutoLoader Loaders", modFile);
                    }
                }
                else
                {
                    XmlNode loaderConfigNode = loadersNode.SelectSingleNode(instrumentName + "Loader");
                    if (loaderConfigNode == null)
                    {
                        if (debugOutput)
                        {
                            Console.WriteLine("{0} contains no AutoLoader custom loader for {1}", modFile, instrumentName);
                        }
                    }
                    else
                    {
                        loaderInnerText = loaderConfigNode.OuterXml;
                    }
                }
            }
            else if (doCustomForms)
            {
                XmlNode customFormsNode = root.SelectSingleNode("CustomForms");
                if (customFormsNode == null)
                {
                    if (debugOutput)
                    {
                        Console.WriteLine("{0} contains no CustomForms configuration", modFile);
                    }
                    return 0;
                }

                // InnerXml takes only the children, because insert builds a fresh CustomForms
                // wrapper in the component file.
                customFormsInnerText = customFormsNode.InnerXml;
            }
            else
            {
                // Without -m, the root's InstrumentConfig child is used; with -m, the first
                // InstrumentConfig under any element named after the type. For example, -mW1525 on
                // eProduct.xml takes //W1525/InstrumentConfig/W1525. A fragment with no
                // InstrumentConfig is copied whole.
                XmlNode instrumentConfigNode = null;
                if (instrumentType == null)
                {
                    instrumentConfigNode = root.SelectSingleNode("InstrumentConfig");
                }
                else
                {
                    instrumentConfigNode = root.SelectSingleNode(string.Format("//{0}/InstrumentConfig", instrumentType));
                }

                if (instrumentConfigNode != null)
                {
                    XmlNode node = instrumentConfigNode.SelectSingleNode(instrumentName);
                    instrumentInnerText = node.OuterXml;
                }
                else
                {
                    instrumentInnerText = root.OuterXml;
                }
            }

            // if the switch says we need to add or remove...
            if (insertModule || removeModule)
            {
                // The component file is reloaded here, so changes saved by earlier commands in the
                // same run are kept.
                XmlDocument componentDoc = new XmlDocument();
                componentDoc.Load(ComponentFile);
                XmlNode componentRoot = componentDoc.DocumentElement;

                if (doLoader)
                {
                    XmlNode instrumentsNode = componentRoot.SelectSingleNode("Instruments");
                    XmlNode loadersNode = componentRoot.SelectSingleNode("Loaders");
                    // Selecting by name returns only an element with exactly that name, so any
                    // node found has Name equal to instrumentName; insert therefore always takes
                    // the first branch below, and remove takes it only when nothing was found.
                    XmlNode instrumentNode = instrumentsNode.SelectSingleNode(instrumentName);
                    // Changed from (instrumentNode == null || instrumentNode.Name != instrumentName)
                    // to take care of a case where Synapt2q in file is missing and a Synapt2Q instrument
                    // is present; a remove request goes on to the removal below.
                    if (instrumentNode == null || (insertModule && instrumentNode.Name == instrumentName))
                    {
                        if (insertModule == true)
                        {
                            // clear pre-existing conflicting TYPE
                            if (instrumentNode != null)
                            {
                                // Replacing rather than skipping makes a repeated insert refresh
                                // the entry; only the first same-named element is removed before
                                // the new one is appended.
                                instrumentsNode.RemoveChild(instrumentNode);
                            }

                            if (debugOutput == true)
                            {
                                Console.WriteLine("Inserting {0} in {1}", instrumentName, ComponentFile);
                            }

                            // The text is parsed in the fragment file's document and then
                            // deep-imported, because nodes owned by one XmlDocument cannot be
                            // appended to another.
                            XmlDocumentFragment frag = fileDoc.CreateDocumentFragment();
                            frag.InnerXml = instrumentInnerText;
                            XmlNode importNode = componentDoc.ImportNode(frag, true);
                            instrumentsNode.AppendChild(importNode);

                            // The loader is written only when the fragment had one and the
                            // component file has a Loaders section; an older <name>Loader is
                            // replaced.
                            if (loaderInnerText != null && loadersNode != null)
                            {
                                if (debugOutput)
                                {
                                    Console.WriteLine("Inserting {0} Loader in {1}", instrumentName, ComponentFile);
                                }

                                XmlNode existingLoaderNode = loadersNode.SelectSingleNode(instrumentName + "Loader");
                                if (existingLoaderNode != null)
                                {
                                    loadersNode.RemoveChild(existingLoaderNode);
                                }

                                frag = fileDoc.CreateDocumentFragment();
                                frag.InnerXml = loaderInnerText;
                                importNode = componentDoc.ImportNode(frag, true);
                                loadersNode.AppendChild(importNode);
                            }

                            componentDoc.Save(ComponentFile);
                        }
                        else
                        {
                            if (debugOutput)
                            {
                                Console.WriteLine("{0} already exists in {1}", instrumentName, ComponentFile);
                            }
                        }
                    }
                    else if (instrumentNode.Name == instrumentName)
                    {
                        if (removeModule == true)
                        {
                            XmlNode instrumentsNd = componentRoot.SelectSingleNode("Instruments");
                            // Every element with the instrument name is removed one per pass, with
                            // a save after each, until the search returns null; every <name>Loader
                            // is then cleared the same way.
                            while (instrumentNode != null)
                            {
                                if (debugOutput == true)
                                {
                                    Console.WriteLine("Removing {0} from {1}", instrumentNode.Name, ComponentFile);
                                }

                                instrumentsNd.RemoveChild(instrumentNode);
                                componentDoc.Save(ComponentFile);

                                instrumentNode = instrumentsNd.SelectSingleNode(instrumentName);
                            }

                            XmlNode loaderNode = loadersNode.SelectSingleNode(instrumentName + "Loader");
                            while (loaderNode != null)
                            {
                                if (debugOutput == true)
                                {
                                    Console.WriteLine("Removing {0} from {1}", loaderNode.Name, ComponentFile);
                                }

                                loadersNode.RemoveChild(loaderNode);
                                componentDoc.Save(ComponentFile);

                                loaderNode = loadersNode.SelectSingleNode(instrumentName + "Loader");
                            }
                        }
                    }
                }
                else if (doCustomForms)
                {
                    //Delete the existing element
                    XmlNode customFormsNode = componentRoot.SelectSingleNode("CustomForms");
                    // CustomForms is handled as a single block: insert and remove both delete the
                    // whole existing element and save, so remove ends here and insert rebuilds it
                    // from scratch.
                    if (customFormsNode != null)
                    {                        
                        componentRoot.RemoveChild(customFormsNode);
                        componentDoc.Save(ComponentFile);
                    }

                    //Insert or do nothing
                    if (insertModule)
                    {
                        //Create a new element
                        XmlElement element = componentDoc.CreateElement("CustomForms");
                        componentRoot.AppendChild(element);
                        // Selecting again finds the new element, because the old one was removed
                        // above.
                        customFormsNode = componentRoot.SelectSingleNode("CustomForms");
                        XmlDocumentFragment frag = fileDoc.CreateDocumentFragment();
                        frag.InnerXml = customFormsInnerText;
                        XmlNode importNode = componentDoc.ImportNode(frag, true);
                        customFormsNode.AppendChild(importNode);
                        
                        componentDoc.Save(ComponentFile);
                    }
                }
                else
                {
                    XmlNode instrumentConfigNode = componentRoot.SelectSingleNode("InstrumentConfig");
                    XmlNode instrumentNode = instrumentConfigNode.SelectSingleNode(instrumentName);
                    // In the default section, only a missing instrument is appended on insert; one
                    // already present is left as it is.
                    if (instrumentNode == null)
                    {
                        if (insertModule == true)
                        {
                            // just go for it.
                            if (debugOutput == true)
                            {
                                Console.WriteLine("Inserting {0} in {1}", instrumentName, ComponentFile);
                            }

                            XmlDocumentFragment frag = fileDoc.CreateDocumentFragment();
                            frag.InnerXml = instrumentInnerText;
                            XmlNode importNode = componentDoc.ImportNode(frag, true);
                            instrumentConfigNode.AppendChild(importNode);

                            componentDoc.Save(ComponentFile);
                        }

                    }
                    else if (insertModule == true)
                    {
                        // do nothing, since we store arrays of data in instruments now and we can overwrite
                        if (debugOutput == true)
                        {
                            Console.WriteLine("No need to insert {0} in {1}: already exists", instrumentName, ComponentFile);
                        }
                    }
                    else if (instrumentNode.Name == instrumentName)
                    {
                        if (removeModule == true)
                        {
                            // Removal repeats until no element of that name remains, saving after
                            // each one, so duplicate entries are all cleared.
                            while (instrumentNode != null)
                            {
                                // niggle out individual instruments...
                                if (debugOutput == true)
                                {
                                    Console.WriteLine("Removing {0} from {1}", instrumentNode.Name, ComponentFile);
                                }
                                instrumentConfigNode.RemoveChild(instrumentNode);
                                componentDoc.Save(ComponentFile);

                                if (debugOutput == true)
                                {
                                    Console.WriteLine("Display the XML File:");
                                    Console.WriteLine(componentDoc.OuterXml);
                                }

                                // repeat same
                                instrumentNode = instrumentConfigNode.SelectSingleNode(instrumentName);
                            }
                        }
                    }
                }
            }
            else if (modifyUpdateFile == true)
            {
                // Only the first VersionString anywhere in the fragment is updated, with the -vi
                // value, and the file is saved only when that element exists.
                XmlNode versionStringNode = fileDoc.SelectSingleNode("//VersionString");

                if (versionStringNode != null)
                {
                    versionStringNode.InnerText = versionString;
                    fileDoc.Save(modFile);
                }
            }


            // 0 also covers insert and remove requests that found nothing to change.
            return 0;
        }

        /// <summary>
        /// Returns 1 when the component file's InstrumentConfig has at least one child node and 0
        /// when it has none; in loader mode the file is not read and the result is 0.
        /// </summary>
        public int GetInstrumentsPresent()
        {
            int retVal = 0;
            if (!doLoader)
            {//In the AutoLoader case we do not disable any PV5 instruments
                XmlDocument componentDoc = new XmlDocument();
                componentDoc.Load(ComponentFile);
                XmlNode componentRoot = componentDoc.DocumentElement;
                XmlNode instrumentConfigNode = componentRoot.SelectSingleNode("InstrumentConfig");

                if (instrumentConfigNode.FirstChild != null)
                {
                    retVal = 1;
                }

            }
            return retVal;
        }
    }
}
