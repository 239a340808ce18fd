/*
 * Edits XML configuration files during setup: it merges or removes instrument, autoloader and
 * custom-forms sections between per-instrument module files and a shared components file, sets or
 * removes a version string, and merges assembly binding redirects from a policy fragment into a
 * machine policy file. A caller first sets the paths through SetFile or the public fields, then
 * sets the mode flags (DoLoader, DoCustomForms, instrumentType), and then calls EditModule,
 * EditPolicy or the version methods. Each edit loads the file, changes the document in memory and
 * saves it back to the same path. Status is reported as 0 or -1, with console messages only when
 * debug output is on.
 */
namespace Talrelor.Deployment.SetupHelper
{
    using System;
    using System.IO;
    using System.Xml;
    using System.Xml.XPath;

    /// <summary>
    /// ICS instrument config handler instance.
    /// </summary>
    public class ModuleHandler
    {
        /// <summary>
        /// partial instrument path.
        /// </summary>
        private const string PartialInstrumentPath = @"HTML/";

        /// <summary>
        /// toggle if debug output enabled.
        /// </summary>
        private bool debugOutput;

        /// <summary>
        /// toggle depending to do policy.
        /// </summary>
        public bool doPolicy;

        /// <summary>
        /// partial component file.
        /// </summary>
        public string ComponentFile;

        /// <summary>
        /// the instrument path.
        /// </summary>
        private string InstrumentPath;

        /// <summary>
        /// partial microsoft policy file.
        /// </summary>
        public string MicrosoftMachinePolicyFile;

        /// <summary>
        /// partial Talrelor policy file.
        /// </summary>
        public string TalrelorMachinePolicyFragment;

        /// <summary>
        /// instrument type parameter.
        /// </summary>
        public string instrumentType;

        /// <summary>
        /// Gets or sets a value indicating whether [do loader].
        /// </summary>
        /// <value><c>true</c> if [do loader]; otherwise, <c>false</c>.</value>
        public bool DoLoader { get; set; }

        /// <summary>
        /// Read by EditModule and only when DoLoader is false, so loader mode wins when both flags
        /// are set.
        /// </summary>
        public bool DoCustomForms { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ModuleHandler"/> class.
        /// </summary>
        public ModuleHandler()
        {
            // Debug output starts off, so the early-return paths in EditModule and EditPolicy stay
            // silent unless setDebug(true) is called; EditPolicy still prints its own error lines
            // either way.
            debugOutput = false;
        }

        /// <summary>
        /// set to true to display debug output.
        /// </summary>
        /// <param name="Output">The output.</param>
        public void setDebug(bool Output)
        {
            // Governs every debug Console.WriteLine in this class, including the full XML dump
            // printed after each removal in EditModule.
            debugOutput = Output;
        }

        /// <summary>
        /// When debug is enabled writes out a separator line.
        /// </summary>
        public void close()
        {
            // Prints a separator so the debug output of one run is set apart from the next; it
            // closes no files or other resources.
            if (debugOutput)
            {
                Console.WriteLine("=================================================================================");
            }
        }

        /// <summary>
        /// Trims the quotes.
        /// </summary>
        /// <param name="input">The input string.</param>
        /// <returns>An unquoted string</returns>
        public string TrimQuotes(string input)
        {
            // The input must not be null, because StartsWith would throw on it.
            string output = input;

            // A quote at either end is enough to strip both ends, and TrimStart/TrimEnd remove
            // every repeated quote. For example, "abc" becomes abc, "abc becomes abc, and ""x""
            // becomes x. Quotes inside the text are kept.
            if (output.StartsWith("\"") || output.EndsWith("\""))
            {
                // Leading quotes are removed first, then trailing ones.
                output = output.TrimStart('\"');
                output = output.TrimEnd('\"');
            }

            // Input without quotes at either end is returned unchanged.
            return output;
        }

        /// <summary>
        /// Trims the quotes.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <param name="incompleteQuote">if set to <c>true</c> [incomplete quote].</param>
        /// <returns>An unquoted string</returns>
        public string TrimQuotes(string input, out bool incompleteQuote)
        {
            // The flag is reset first, so it is always assigned before the method returns.
            incompleteQuote = false;
            // True only for an opening quote with no closing one. For example, "C:\a b gives true
            // and C:\a b" gives false. A lone " starts and ends with a quote, so it also gives
            // false.
            if (input.StartsWith("\"") && !input.EndsWith("\""))
            {
                incompleteQuote = true;
            }

            // The stripping is done by the one-argument overload, so both overloads return the
            // same text.
            return TrimQuotes(input);
        }

        /// <summary>
        /// supply the System Root, which is normally Windows,
        /// and the path to the Components.xml file.
        /// </summary>
        /// <param name="systemRoot">The system root.</param>
        /// <param name="partialComponentsFile">The components file.</param>
        public void SetFile(string systemRoot, string partialComponentsFile)
        {
            // Joins with a forward slash no matter what separators the parts already use. For
            // example, ("C:\Windows", "Talrelor\Components.xml") gives
            // "C:\Windows/Talrelor\Components.xml", which Windows file APIs accept.
            this.ComponentFile = String.Format(@"{0}/{1}", systemRoot, partialComponentsFile);
            // EditModule prepends this HTML/ folder to the module file name taken from its switch.
            // For example, systemRoot C:\Windows gives C:\Windows/HTML/.
            this.InstrumentPath = String.Format(@"{0}/{1}", systemRoot, ModuleHandler.PartialInstrumentPath);
        }

        /// <summary>
        /// used to insert the software version into the Talrelor Components file.
        /// </summary>
        /// <param name="versionString">softwareVersion parameter.</param>
        public void InsertVersion(string versionString)
        {
            // ComponentFile must have been set by SetFile or directly; Load throws if the path is
            // missing or the XML is malformed.
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(this.ComponentFile);

            // select and edit existing Version node or...
            XmlNode node = xmlDocument.SelectSingleNode("/AcquityComponents/VersionString");
            // The absolute path matches only when the root element is AcquityComponents, and only
            // the first VersionString child is looked at.
            if (node != null)
            {
                // The existing text is overwritten, so calling this again with a new string
                // replaces the old value.
                node.InnerText = versionString;
                xmlDocument.Save(this.ComponentFile);
            }
            else
            {
                // ... create version node
                node = xmlDocument.SelectSingleNode("/AcquityComponents");
                // If the root has some other name, nothing is changed and the file is not saved.
                if (node != null)
                {
                    XmlElement versionNode = xmlDocument.CreateElement("VersionString");
                    versionNode.InnerText = versionString;
                    // PrependChild makes VersionString the first child of the root rather than the
                    // last.
                    node.PrependChild(versionNode);
                    xmlDocument.Save(this.ComponentFile);
                }
            }
        }

        /// <summary>
        /// used to remove the software version from the Talrelor Components file.
        /// </summary>
        public void RemoveVersion()
        {
            // The components file is read fresh on each call, so any unsaved in-memory edits made
            // elsewhere are not seen here.
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(this.ComponentFile);

            // Unlike InsertVersion, this method never creates a node; a file without this root is
            // left untouched.
            XmlNode rootNode = xmlDocument.SelectSingleNode("/AcquityComponents");

            if (rootNode != null)
            {
                // Only the first VersionString child is removed. If there are duplicates, one call
                // removes one of them.
                XmlNode versionNode = rootNode.SelectSingleNode("VersionString");
                if (versionNode != null)
                {
                    // The file is saved only when a node was actually removed, so its timestamp
                    // stays the same otherwise.
                    rootNode.RemoveChild(versionNode);
                    xmlDocument.Save(this.ComponentFile);
                }
            }
        }

        /// <summary>
        /// used to edit either the microsoft or talrelor policy file.
        /// </summary>
        /// <param name="policyFragment">policy parameter.</param>
        /// <returns> 0 on success; -1 upon failure.</returns>
        public int EditPolicy(string policyFragment)
        {
            // The assembly binding elements of .NET configuration files live in this namespace, so
            // XPath over them needs a prefix mapped to it.
            const string ASM_1_NS = @"urn:schemas-microsoft-com:asm.v1";

            // MicrosoftMachinePolicyFile must already be set by the caller; this method never
            // assigns it.
            if (debugOutput)
            {
                Console.WriteLine("Editing policy: \"{0}\" with {1}", MicrosoftMachinePolicyFile, policyFragment);
            }

            // The first three characters pick the mode: -pi merges the fragment's redirects in,
            // -pr removes the assemblies the fragment names. Any other prefix fails before any
            // file is touched.
            if (!policyFragment.StartsWith("-pi") && !policyFragment.StartsWith("-pr"))
            {
                Console.WriteLine("Bad command line");
                return -1;
            }

            // The rest of the argument is the fragment path. For example, -pi"C:\p.config" gives
            // "C:\p.config", and TrimQuotes then gives C:\p.config.
            TalrelorMachinePolicyFragment = policyFragment.Substring(3);
            TalrelorMachinePolicyFragment = TrimQuotes(TalrelorMachinePolicyFragment);

            // Both files are checked before loading, so a missing file gives -1 rather than an
            // exception.
            if (!File.Exists(MicrosoftMachinePolicyFile))
            {
                Console.WriteLine("Cannot find Microsoft policy file");
                return -1;
            }

            if (!File.Exists(TalrelorMachinePolicyFragment))
            {
                Console.WriteLine("Cannot find Talrelor policy fragment file");
                return -1;
            }

            // Load Microsoft config file
            XmlDocument doc = new XmlDocument();
            // From here on, malformed XML in either file throws out of this method instead of
            // returning -1.
            doc.Load(MicrosoftMachinePolicyFile);

            // Add namespace support
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            // The default namespace declared here is not what the selections below use; they
            // resolve through nsPrefix.
            nsmgr.AddNamespace(string.Empty, ASM_1_NS);

            // Change to navigator
            doc.CreateNavigator();

            // Locate runtime node
            XmlNode runtimeNode = doc.SelectSingleNode("//runtime");
            // runtime is matched without a namespace, which fits the plain, unqualified runtime
            // element of a machine configuration file.
            if (runtimeNode == null)
            {
                Console.WriteLine("Cannot find runtime node of Microsoft policy file");
                return -1;
            }

            // Talrelor policy fragment file
            XPathDocument talrelorPolicy = new XPathDocument(TalrelorMachinePolicyFragment);
            // The fragment is read through this read-only navigator for -pr. The -pi branch loads
            // the same file again as an XmlDocument, because its nodes have to be imported into
            // doc.
            XPathNavigator talrelorPolicyNav = talrelorPolicy.CreateNavigator();

            // Create a test navigator of the Talrelor policy fragment
            // Define namespace resolver for Talrelor policy fragment
            XmlNamespaceManager nsPrefix = new XmlNamespaceManager(talrelorPolicyNav.NameTable);

            // Add prefix to default namespace for XPath
            nsPrefix.AddNamespace("wat", ASM_1_NS);

            // Locate assembly node of Microsoft config file
            // assemblyBinding node is the location to insert new binding
            const string WAT_NS_PREF = "wat";
            // Only the first assemblyBinding under runtime is used, both as the place new entries
            // are appended and as the scope searched by -pr removals.
            XmlNode assemblyBindingNode = runtimeNode.SelectSingleNode("wat:assemblyBinding", nsPrefix);
            // If the policy file has no binding section yet, an empty assemblyBinding in the
            // asm.v1 namespace is added so the later appends have a parent.
            if (assemblyBindingNode == null)
            {
                // Create assembly node
                assemblyBindingNode = doc.CreateElement("assemblyBinding", ASM_1_NS);

                // CreateElement returns a new element or throws, so in practice this branch is
                // never reached.
                if (assemblyBindingNode == null)
                {
                    Console.WriteLine("Cannot find/create assyBinding node of Microsoft policy file");
                    return -1;
                }

                // Add assembly node as child of runtime node
                runtimeNode.AppendChild(assemblyBindingNode);
            }

            // In insert mode the fragment must have runtime/assemblyBinding at its root. Each of
            // its dependentAssembly entries needs an assemblyIdentity with a name and a
            // bindingRedirect with a newVersion; otherwise the attribute lookups below throw.
            if (policyFragment.StartsWith("-pi"))
            {
                XmlDocument talrelorPolicyFragment = new XmlDocument();

                // The fragment is loaded as an XmlDocument here so its dependentAssembly elements
                // can be deep-imported into doc.
                talrelorPolicyFragment.Load(TalrelorMachinePolicyFragment);

                // Locate dependentAssembly node(s).
                XmlNodeList dependAssemblyNodes = talrelorPolicyFragment.SelectSingleNode("runtime/" + WAT_NS_PREF + ":assemblyBinding", nsPrefix).SelectNodes(WAT_NS_PREF + ":dependentAssembly", nsPrefix);

                // Find Microsoft config file node matching dependentAssembly name.
                foreach (XmlNode node in dependAssemblyNodes)
                {
                    // There is only one assemblyIdentity element per dependentAssembly element
                    var policyName = node.SelectSingleNode(WAT_NS_PREF + ":assemblyIdentity", nsPrefix).Attributes["name"].InnerText;
                    // The bindingRedirect is kept because its parent, the whole dependentAssembly,
                    // is what gets copied into the policy file.
                    var redirNode = node.SelectSingleNode(WAT_NS_PREF + ":bindingRedirect", nsPrefix);
                    var policyVersion = redirNode.Attributes["newVersion"].InnerText;

                    // Entries with an empty name or version are skipped rather than merged.
                    if (!string.IsNullOrEmpty(policyName) && !string.IsNullOrEmpty(policyVersion))
                    {
                        // The predicate walks from the bindingRedirect to its parent and accepts
                        // any name attribute below it, so a redirect is found through its sibling
                        // assemblyIdentity. For example, with name Foo.Core this finds the
                        // bindingRedirect of the dependentAssembly whose assemblyIdentity has
                        // name='Foo.Core'.
                        var findNodeXPath = string.Format(
                            "//runtime/" + WAT_NS_PREF + ":assemblyBinding/" + WAT_NS_PREF + ":dependentAssembly/" + WAT_NS_PREF + ":bindingRedirect[..//@name='{0}']",
                            policyName);
                        // The search covers the whole document, not just assemblyBindingNode, so
                        // an existing entry under another assemblyBinding is still found, and it
                        // is removed from its own parent.
                        XmlNode existingAssyNode = doc.SelectSingleNode(findNodeXPath, nsPrefix);

                        // When an entry already exists, it is swapped out only for a newer
                        // version, so a merge never downgrades a redirect.
                        if (existingAssyNode != null)
                        {
                            // Node to be removed--assyBind(dependentAssembly(bindingRedirect))
                            string existingPolicyVersion = existingAssyNode.Attributes["newVersion"].InnerText;
                            if (ReplaceWithFragment(policyVersion, existingPolicyVersion))
                            {
                                // dependentAssembly element is the parent node of the bindingRedirect element
                                var existingDependAssyNode = existingAssyNode.ParentNode;

                                // Remove existing policy
                                existingDependAssyNode.ParentNode.RemoveChild(existingDependAssyNode);

                                // Add dependentAssembly of Instrument.Config
                                var newRedirNode = redirNode.ParentNode;
                                // ImportNode makes a deep copy owned by doc; appending the
                                // fragment's own node would throw, because it belongs to another
                                // document.
                                assemblyBindingNode.AppendChild(doc.ImportNode(newRedirNode, true));
                            }
                        }
                        else
                        {
                            // Add dependentAssembly of Instrument.Config
                            var newRedirNode = redirNode.ParentNode;
                            // A new assembly is always appended, even when a newer or equal
                            // redirect for it sits in another configuration section the search did
                            // not reach.
                            assemblyBindingNode.AppendChild(doc.ImportNode(newRedirNode, true));
                        }
                    }
                }
            }

            // In remove mode every assemblyIdentity name anywhere under the fragment's runtime is
            // collected, and versions are ignored.
            if (policyFragment.StartsWith("-pr"))
            {
                // Locate assemblyIdentity attributes
                var policyFragmentNode = talrelorPolicyNav.Select("//runtime//" + WAT_NS_PREF + ":assemblyIdentity/@name", nsPrefix);

                // Find Microsoft config file node matching assemblyIdentity attribute.
                while (policyFragmentNode.MoveNext())
                {
                    // Current is the name attribute node, so Value is the assembly name itself.
                    var policyNameToRemove = policyFragmentNode.Current.Value;

                    // The dependentAssembly is matched by the name of its assemblyIdentity and
                    // searched only within assemblyBindingNode.
                    if (!string.IsNullOrEmpty(policyNameToRemove))
                    {
                        // Only the first match for each name is removed, so duplicate entries for
                        // one assembly need repeated runs.
                        var findNodeXPath = string.Format(
                            WAT_NS_PREF + ":dependentAssembly[" + WAT_NS_PREF + ":assemblyIdentity/@name='{0}']",
                            policyNameToRemove);

                        // Locate node to remove
                        var removeNode = assemblyBindingNode.SelectSingleNode(findNodeXPath, nsPrefix);
                        // Names not present in the policy file are ignored and do not fail the
                        // call.
                        if (removeNode != null)
                        {
                            // Remove existing policy
                            assemblyBindingNode.RemoveChild(removeNode);
                        }
                    }
                }
            }

            // The file is saved even when nothing changed, for example when every fragment entry
            // was older or already absent.
            doc.Save(MicrosoftMachinePolicyFile);
            // Reaching this point is the only way to return 0.
            return 0;
        }

        /// <summary>
        /// Replaces the with fragment.
        /// </summary>
        /// <param name="versionFrag">The version frag.</param>
        /// <param name="versionFile">The version file.</param>
        /// <returns>true when replacement should occur; otherwise false.</returns>
        public bool ReplaceWithFragment(string versionFrag, string versionFile)
        {
            // Stays false unless the fragment is strictly newer on major, or equal on major and
            // newer on minor, so equal versions are not replaced.
            bool replace = false;
            // Both strings must have at least two dot-separated numeric parts; otherwise the
            // indexing or Convert.ToInt32 throws. Build and revision parts are ignored.
            string[] fragSplit = versionFrag.Split('.');
            string[] fileSplit = versionFile.Split('.');

            // Convert.ToInt32 parses with the current culture and throws FormatException on text
            // such as "2a".
            int fragVersionMajor = Convert.ToInt32(fragSplit[0]);
            int fileVersionMajor = Convert.ToInt32(fileSplit[0]);
            int fragVersionMinor = Convert.ToInt32(fragSplit[1]);
            int fileVersionMinor = Convert.ToInt32(fileSplit[1]);

            // For example, fragment 3.0 against file 2.9 gives 3 > 2, so the result is true.
            if (fragVersionMajor > fileVersionMajor)
            {
                replace = true;
            }
            else if (fragVersionMajor == fileVersionMajor)
            {
                // For example, fragment 2.4 against file 2.3 gives 4 > 3, so the result is true,
                // while 2.3 against 2.3 gives false.
                if (fragVersionMinor > fileVersionMinor)
                {
                    replace = true;
                }
            }
            else
            {
                // An older major version is rejected whatever the minor numbers are.
                replace = false;
            }

            // Used by EditPolicy to decide whether an existing redirect is replaced.
            return replace;
        }

        /// <summary>
        /// used to edit either the Instrument.Configuration file
        /// or to edit the Talrelor Components file.
        /// </summary>
        /// <param name="modInfo">The modInfo parameter.</param>
        /// <param name="versionString">The software version string.</param>
        /// <returns>0 on success; -1 if the configuration info was not
        /// able to be string altered.</returns>
        public int EditModule(string modInfo, string versionString)
        {
            // modInfo is a switch followed by a file name relative to the HTML folder, such as
            // -iMyInstrument.xml.
            if (debugOutput)
            {
                Console.WriteLine(modInfo);
            }

            // The lowercased copy is used only for its length, and the switch tests below use the
            // original casing, so -I or -R match no switch.
            string modData = modInfo.ToLower();
            string modFile = string.Empty;
            string loaderCustomization = null;

            // When none of -i, -r or -f match, the method still loads and reads the module file
            // but writes nothing and returns 0.
            bool insertModule = modInfo.StartsWith("-i");
            bool removeModule = modInfo.StartsWith("-r");

            // -f is to update the instrument version
            // number, not the framework version number
            bool updateVersion = modInfo.StartsWith("-f");

            // Anything longer than the two-character switch is taken as the file name. For
            // example, with InstrumentPath C:\Windows/HTML/, -iFoo.xml gives
            // C:\Windows/HTML/Foo.xml.
            if (modData.Length > 2)
            {
                modFile = this.InstrumentPath + modInfo.Substring(2);
            }
            else
            {
                if (debugOutput)
                {
                    Console.WriteLine("Invalid filename / switch combination.");
                }

                // A bare switch with no file name is rejected before any file access.
                return -1;
            }

            // The module file is required for every switch, including -f.
            if (!File.Exists(modFile))
            {
                if (debugOutput)
                {
                    Console.WriteLine("File not found: " + modFile);
                }

                // Every failed precondition returns -1; the deliberate "nothing to do" paths below
                // return 0.
                return -1;
            }

            // The components file is needed only for insert and remove; -f edits the module file
            // alone.
            if ((insertModule || removeModule) && !File.Exists(this.ComponentFile))
            {
                if (debugOutput)
                {
                    Console.WriteLine("File not found: " + this.ComponentFile);
                }

                return -1;
            }

            // open instrument version file
            XmlDocument moduleDocument = new XmlDocument();
            // Malformed XML in the module file throws here instead of returning -1.
            moduleDocument.Load(modFile);

            // choose root element
            XmlNode moduleRoot = moduleDocument.DocumentElement;

            // The root element name is the default key used to find and name the instrument in
            // both files.
            string instrumentName = moduleRoot.Name;

            // A set instrumentType overrides the root name, so one module file can hold
            // configurations for several instrument types.
            if (this.instrumentType != null)
            {
                // For example, a root named Modules with instrumentType SM looks for
                // Loader/Instruments/SM, or for //SM/InstrumentConfig/SM in the plain
                // configuration case.
                instrumentName = this.instrumentType;
            }

            string instrumentConfig = null;
            string customForms = null;

            // Only one of the three sections is processed per call, with loader mode first, then
            // custom forms, then the plain instrument configuration.
            if (this.DoLoader)
            {
                // <Loader>
                // * insert new loader / customization info depending
                XmlNode loaderNode = moduleRoot.SelectSingleNode("Loader");
                // A module without an autoloader section returns 0 and leaves the components file
                // untouched, even for -r.
                if (loaderNode == null)
                {
                    // nothing for the autoloader exists
                    if (debugOutput)
                    {
                        Console.WriteLine("{0} contains no AutoLoader configuration", modFile);
                    }
                    // These early returns also apply to -f, so the version is not updated when
                    // loader mode is on and the section is missing.
                    return 0;
                }
                else
                {
                    // The Autoloader exists, get loader info for new instrument and it's custom loader
                    XmlNode instrumentsNode = loaderNode.SelectSingleNode("Instruments");
                    // A Loader section without Instruments is also treated as nothing to do.
                    if (instrumentsNode == null)
                    {
                        if (debugOutput)
                        {
                            Console.WriteLine("{0} contains no AutoLoader Instrument configuration", modFile);
                        }
                        return 0;
                    }
                    else
                    {
                        // The child element must be named exactly after the instrument, so the
                        // name has to be a valid XML element name.
                        XmlNode instrumentConfigNode = instrumentsNode.SelectSingleNode(instrumentName);

                        if (instrumentConfigNode == null)
                        {
                            // nothing for the autoloader exists
                            if (debugOutput)
                            {
                                Console.WriteLine(
                                    "{0} contains no AutoLoader Instrument configuration for {1}",
                                    modFile,
                                    instrumentName);
                            }
                            // A module that has loader data for other instruments only is skipped
                            // without error.
                            return 0;
                        }

                        // The whole element, including its tag, is kept as text and later parsed
                        // into a fragment of the components file.
                        instrumentConfig = instrumentConfigNode.OuterXml;

                        // The custom loader is optional; without it only the instrument entry is
                        // inserted.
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
                            // Custom loaders are found by the name pattern <instrument>Loader,
                            // such as SMLoader for instrument SM.
                            XmlNode loaderConfigNode = loadersNode.SelectSingleNode(instrumentName + "Loader");
                            if (loaderConfigNode == null)
                            {
                                if (debugOutput)
                                {
                                    Console.WriteLine(
                                        "{0} contains no AutoLoader custom loader for {1}",
                                        modFile,
                                        instrumentName);
                                }
                            }
                            else
                            {
                                // Stays null when no custom loader exists, and the insert step
                                // checks for that.
                                loaderCustomization = loaderConfigNode.OuterXml;
                            }
                        }
                    }
                }

                // </Loader>
            }
            else if (this.DoCustomForms)
            {
                // <CustomForms>
                // * insert new custom forms info
                XmlNode customFormsNode = moduleRoot.SelectSingleNode("CustomForms");
                // A module without CustomForms returns 0, so the components file's existing
                // CustomForms is not removed either.
                if (customFormsNode == null)
                {
                    // nothing to do
                    if (debugOutput)
                    {
                        Console.WriteLine("{0} contains no CustomForms configuration", modFile);
                    }
                    return 0;
                }

                // InnerXml takes only the children, because the components file gets a freshly
                // created CustomForms wrapper for them.
                customForms = customFormsNode.InnerXml;

                // </CustomForms>
            }
            else
            {
                // <InstrumentConfig>
                XmlNode instrumentConfigNode = null;
                // Without an instrument type, InstrumentConfig must be a direct child of the root.
                // With one, it is searched anywhere beneath an element named after the type.
                if (instrumentType == null)
                {
                    instrumentConfigNode = moduleRoot.SelectSingleNode("InstrumentConfig");
                }
                else
                {
                    // For example, instrumentType SM builds //SM/InstrumentConfig.
                    instrumentConfigNode = moduleRoot.SelectSingleNode(String.Format("//{0}/InstrumentConfig", instrumentType));
                }

                // InstrumentConfig must then contain a child named for the instrument; otherwise
                // SelectSingleNode returns null and reading OuterXml throws.
                if (instrumentConfigNode != null)
                {
                    // The selected element, tag included, becomes the entry added to the
                    // components file.
                    instrumentConfig = instrumentConfigNode.SelectSingleNode(instrumentName).OuterXml;
                }
                else
                {
                    // Without an InstrumentConfig wrapper the whole module root is used as the
                    // entry, so its root name must match instrumentName for later lookups to find
                    // it.
                    instrumentConfig = moduleRoot.OuterXml;
                }

                // </InstrumentConfig>
            }

            // Insert and remove both act on the components file, which is loaded once and saved
            // after each change.
            if (insertModule | removeModule)
            {
                // open Talrelor Components file
                XmlDocument componentsDocument = new XmlDocument();
                // The components document is separate from moduleDocument, which is why fragments
                // built from the module have to be imported before appending.
                componentsDocument.Load(this.ComponentFile);
                // The root must contain Instruments for loader mode, CustomForms is optional, and
                // InstrumentConfig is required for plain mode; a missing required node throws.
                XmlNode componentsRoot = componentsDocument.DocumentElement;

                // The same mode flag that picked the source section also picks the target section,
                // so the data copied above always lands in the matching place.
                if (this.DoLoader)
                {
                    // <Loader>
                    // * insert loader info for instrument
                    XmlNode instrumentsNode = componentsRoot.SelectSingleNode("Instruments");
                    // Loaders may be missing for insert, but remove reads it without a null check.
                    XmlNode loadersNode = componentsRoot.SelectSingleNode("Loaders");
                    // Only the first matching element is found here; the removal loop below
                    // handles duplicates.
                    XmlNode existingInsConfigNode = instrumentsNode.SelectSingleNode(instrumentName);
                    // For insert, this branch is taken whether or not the instrument exists. An
                    // existing entry is deleted and then re-appended from the module, so a loader
                    // insert replaces the entry rather than skipping it.
                    if (existingInsConfigNode == null || (insertModule && existingInsConfigNode.Name == instrumentName))
                    {
                        // does not exist yet
                        if (insertModule)
                        {
                            // Removing the old entry first keeps only one element per instrument
                            // after the append.
                            if (existingInsConfigNode != null)
                            {
                                // Looks up Instruments again, which gives the same node as
                                // instrumentsNode.
                                componentsRoot.SelectSingleNode("Instruments").RemoveChild(existingInsConfigNode);
                            }

                            // insert the instrument info
                            if (debugOutput)
                            {
                                Console.WriteLine("Inserting {0} in {1}", instrumentName, this.ComponentFile);
                            }
                            // The fragment parses the stored XML text, and its owner document is
                            // the module; ImportNode then deep-copies it into the components
                            // document, because appending a node owned by another document throws.
                            XmlDocumentFragment fragment = moduleDocument.CreateDocumentFragment();
                            // instrumentConfig is the full OuterXml, so the fragment holds the
                            // instrument element itself.
                            fragment.InnerXml = instrumentConfig;
                            // Importing a fragment copies its children, so the instrument element
                            // is what ends up under Instruments.
                            XmlNode importNode = componentsDocument.ImportNode(fragment, true);

                            // insert instrument loader info
                            instrumentsNode.AppendChild(importNode);

                            // insert loader loader info
                            if (loaderCustomization != null)
                            {
                                // insert instrument loader customization
                                if (loadersNode != null)
                                {
                                    if (debugOutput)
                                    {
                                        Console.WriteLine(
                                            "Inserting {0} Loader in {1}",
                                            instrumentName,
                                            this.ComponentFile);
                                    }
                                    // An existing custom loader is replaced the same way as the
                                    // instrument entry.
                                    XmlNode existingLoaderNode = loadersNode.SelectSingleNode(instrumentName + "Loader");
                                    if (existingLoaderNode != null)
                                    {
                                        // Without this removal, repeated inserts would collect
                                        // duplicate <instrument>Loader elements.
                                        loadersNode.RemoveChild(existingLoaderNode);
                                    }
                                    fragment = moduleDocument.CreateDocumentFragment();
                                    fragment.InnerXml = loaderCustomization;
                                    // The fragment variable is reused for the loader, so the
                                    // instrument entry appended above is not affected.
                                    importNode = componentsDocument.ImportNode(fragment, true);
                                    loadersNode.AppendChild(importNode);
                                }
                            }
                            // Saved once after both the instrument entry and the optional loader
                            // are in place.
                            componentsDocument.Save(this.ComponentFile);
                        }
                        else
                        {
                            // insert specified, but it already exists, skipping
                            if (debugOutput)
                            {
                                Console.WriteLine("{0} already exists in {1}", instrumentName, this.ComponentFile);
                            }
                        }
                    }
                    else
                    {
                        // The instrument is in the XML file and there is a remove request.

                        // exists already
                        if (existingInsConfigNode.Name == instrumentName & removeModule)
                        {
                            // Same node as instrumentsNode, looked up again as the parent for the
                            // removals.
                            XmlNode removeNode = componentsRoot.SelectSingleNode("Instruments");

                            // remove
                            while (existingInsConfigNode != null)
                            {
                                if (debugOutput)
                                {
                                    Console.WriteLine(
                                        "Removing {0} from {1}",
                                        existingInsConfigNode.Name,
                                        this.ComponentFile);
                                }

                                removeNode.RemoveChild(existingInsConfigNode);
                                // The file is saved after each removal, so a failure part-way
                                // keeps the removals already made.
                                componentsDocument.Save(this.ComponentFile);
                                // The next match is searched from the parent, because the removed
                                // node is now detached.
                                existingInsConfigNode = removeNode.SelectSingleNode(instrumentName);
                            }

                            // remove loader node
                            XmlNode loaderNode = loadersNode.SelectSingleNode(instrumentName + "Loader");
                            while (loaderNode != null)
                            {
                                // remove custom loader
                                if (debugOutput)
                                {
                                    Console.WriteLine(
                                        "Removing {0} from {1}",
                                        loaderNode.Name,
                                        this.ComponentFile);
                                }
                                // Every <instrument>Loader element is removed, not just the first
                                // one.
                                loadersNode.RemoveChild(loaderNode);
                                componentsDocument.Save(this.ComponentFile);
                                // The loop ends when no more custom loaders for this instrument
                                // remain.
                                loaderNode = loadersNode.SelectSingleNode(instrumentName + "Loader");
                            }
                        }
                    }

                    // </Loader>
                }
                else if (this.DoCustomForms)
                {
                    // <CustomForms>
                    // * insert new custom forms node

                    // Remove existing custom forms node
                    XmlNode existingCustomFormsNode = componentsRoot.SelectSingleNode("CustomForms");
                    // The existing CustomForms is removed for both insert and remove, so an insert
                    // replaces the whole section and is not merged with it.
                    if (existingCustomFormsNode != null)
                    {
                        // The removal is saved on its own, so after -r the file has no CustomForms
                        // at all.
                        componentsRoot.RemoveChild(existingCustomFormsNode);
                        componentsDocument.Save(this.ComponentFile);
                    }

                    // Add custom forms node
                    if (insertModule)
                    {
                        // add new custom forms info
                        XmlElement customFormsElement = componentsDocument.CreateElement("CustomForms");
                        // The new wrapper goes at the end of the root's children, whatever
                        // position the old one had.
                        componentsRoot.AppendChild(customFormsElement);
                        // Re-selecting returns the element just appended, since the old one was
                        // removed above.
                        existingCustomFormsNode = componentsRoot.SelectSingleNode("CustomForms");

                        XmlDocumentFragment fragment = moduleDocument.CreateDocumentFragment();
                        // customForms holds only the children of the module's CustomForms, so the
                        // fragment may contain several sibling elements.
                        fragment.InnerXml = customForms;
                        XmlNode importNode = componentsDocument.ImportNode(fragment, true);

                        // insert custom forms info
                        existingCustomFormsNode.AppendChild(importNode);
                        // After a successful insert the file is saved a second time.
                        componentsDocument.Save(this.ComponentFile);
                    }

                    // </CustomForms>
                }
                else
                {
                    // The components root must contain InstrumentConfig; otherwise the next lookup
                    // throws.
                    XmlNode instrumentConfigNode = componentsRoot.SelectSingleNode("InstrumentConfig");
                    // This is a child element lookup by name, so instrumentName again has to be a
                    // valid element name.
                    XmlNode existingInsConfigNode = instrumentConfigNode.SelectSingleNode(instrumentName);
                    // In this plain mode an insert adds only missing entries; unlike loader mode,
                    // an existing one is never replaced.
                    if (existingInsConfigNode == null)
                    {
                        // does not exist yet
                        if (insertModule)
                        {
                            // insert the instrument info
                            if (debugOutput)
                            {
                                Console.WriteLine("Inserting {0} in {1}", instrumentName, this.ComponentFile);
                            }
                            XmlDocumentFragment fragment = moduleDocument.CreateDocumentFragment();
                            fragment.InnerXml = instrumentConfig;
                            XmlNode importNode = componentsDocument.ImportNode(fragment, true);
                            // The imported element is appended after any existing instrument
                            // entries.
                            instrumentConfigNode.AppendChild(importNode);
                            componentsDocument.Save(this.ComponentFile);
                        }
                    }
                    else
                    {
                        // exists already
                        if (insertModule)
                        {
                            if (debugOutput)
                            {
                                Console.WriteLine(
                                    "No need to insert {0} in {1}: already exists",
                                    instrumentName,
                                    this.ComponentFile);
                            }
                        }
                        else if (existingInsConfigNode.Name == instrumentName & removeModule)
                        {
                            // remove
                            while (existingInsConfigNode != null)
                            {
                                if (debugOutput)
                                {
                                    Console.WriteLine(
                                        "Removing {0} from {1}",
                                        existingInsConfigNode.Name,
                                        this.ComponentFile);
                                }
                                // Each removal is followed by a save and a new lookup, so every
                                // duplicate entry for the instrument is removed.
                                instrumentConfigNode.RemoveChild(existingInsConfigNode);
                                componentsDocument.Save(this.ComponentFile);
                                if (debugOutput)
                                {
                                    Console.WriteLine("Display the XML File:");
                                    // Prints the whole components document after each removal,
                                    // which can be long.
                                    Console.WriteLine(componentsDocument.OuterXml);
                                }
                                // The loop ends once InstrumentConfig has no more children with
                                // this name.
                                existingInsConfigNode = instrumentConfigNode.SelectSingleNode(instrumentName);
                            }
                        }
                    }
                }
            }
            else if (updateVersion)
            {
                // Only the first VersionString anywhere in the module file is updated; the
                // components file is not touched.
                XmlNode existingInsConfigNode = moduleDocument.SelectSingleNode("//VersionString");
                if (existingInsConfigNode != null)
                {
                    // An empty versionString clears the text but keeps the element.
                    existingInsConfigNode.InnerText = versionString;
                    // Saved back to the module file path; a module without VersionString is left
                    // unsaved.
                    moduleDocument.Save(modFile);
                }
            }

            // Also returned when nothing matched, so 0 means only that no precondition failed.
            return 0;
        }

        /// <summary>
        /// Returns if an instrument is present in the Talrelor Components file.
        /// </summary>
        /// <returns>1 when an instrument config is present; 0 otherwise.</returns>
        public int GetInstrumentsPresent()
        {
            // open Talrelor Components file
            if (!this.DoLoader)
            {
                // In loader mode the file is not read at all and the result is always 0.
                XmlDocument componentsDocument = new XmlDocument();
                componentsDocument.Load(this.ComponentFile);

                // The root must contain InstrumentConfig, or the FirstChild access throws.
                // FirstChild counts any child node, including text or comments, as present.
                if (componentsDocument.DocumentElement.SelectSingleNode("InstrumentConfig").FirstChild != null)
                {
                    // 1 means at least one child node exists, not that any particular instrument
                    // is configured.
                    return 1; // return present
                }
            }

            // Reached in loader mode or when InstrumentConfig is empty.
            return 0; // return not present
        }
    }
}
