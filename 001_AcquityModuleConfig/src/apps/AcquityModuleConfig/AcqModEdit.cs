/*
 * Reads command-line switches for a console tool and runs one of three kinds of XML edit: a
 * binding-redirect edit of a .NET config file, a generic fragment add or remove through
 * XmlFileUpdater, or a series of module insert, remove and modify commands through ModuleHandler.
 * Main first collects switches into a ModuleHandler, an XmlFileUpdater and a fixed array of
 * command strings. It then applies any version insert or removal, and then takes exactly one of
 * the three paths, in that priority order. ModuleHandler's file methods read the paths that a -t,
 * -tl or -tc switch sets through setFile. The exit code is cReturn when the policy or updater path
 * ran or a command failed; otherwise it is the instrument flag from GetInstrumentsPresent.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace AcquityModuleConfig
{
    /// <summary>
    /// Copies an element from one XML file into a chosen parent element of another, replacing a
    /// same-named child, or deletes a node picked by an XPath; Main fills its paths and mode from
    /// the -XMLDoc, -XPath, -FragmentXPath, -AddXMLFragment and -RemoveXMLFragment switches and
    /// calls Update only when Ready returns true.
    /// </summary>
    public class XmlFileUpdater
    {
        #region Data members

        /// <summary>
        /// In Add mode this is the path of the file holding the fragment; in Remove mode Update
        /// uses the same value as an XPath evaluated against the target document's root element.
        /// </summary>
        private string xmlFragmentPath = string.Empty;
        private string xmlDocumentPath = string.Empty;
        private string xPath = string.Empty;
        /// <summary>
        /// Optional XPath into the fragment file that chooses the element to copy; when it is
        /// empty, the whole fragment document is used.
        /// </summary>
        private string fragmentXPath = string.Empty;

        #endregion

        #region Properties

        public string XmlFragmentPath
        {
            get { return xmlFragmentPath; }
            set { xmlFragmentPath = value; }
        }

        public string XmlDocumentPath
        {
            get { return xmlDocumentPath; }
            set { xmlDocumentPath = value; }
        }

        public string XPath
        {
            get { return xPath; }
            set { xPath = value; }
        }

        public string FragmentXPath
        {
            get { return fragmentXPath; }
            set { fragmentXPath = value; }
        }

        /// <summary>
        /// Remove needs only the fragment and document values, because the fragment value is itself
        /// the XPath to delete; Add also needs XPath. Main reads the result to choose the updater
        /// path, and again afterwards to suppress usage text and take cReturn as the exit code.
        /// </summary>
        public bool Ready()
        {
            if (!string.IsNullOrEmpty(XmlFragmentPath) && !string.IsNullOrEmpty(XmlDocumentPath) && Mode == UpdateMode.Remove)
            {
                return true;    //XPath not needed for removal
            }
            if (!string.IsNullOrEmpty(XmlDocumentPath) &&
                !string.IsNullOrEmpty(XmlFragmentPath) &&
                !string.IsNullOrEmpty(XPath))
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// As the first member, Add is the value the mode field holds until a fragment switch sets
        /// it.
        /// </summary>
        public enum UpdateMode
        {
            Add,
            Remove
        }

        UpdateMode mode;

        public UpdateMode Mode
        {
            get { return mode; }
            set { mode = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Edits XmlDocumentPath in place. Exceptions while loading, and any exception in the
        /// remove branch, are caught and dropped, so a bad path or XPath leaves the file unchanged
        /// and Main still sees cReturn 0.
        /// </summary>
        public void Update()
        {
            XmlDocument document = new XmlDocument();
            // The remove branch uses the same test Ready uses for Remove, so XPath plays no part
            // in removal.
            if (!string.IsNullOrEmpty(XmlFragmentPath) && !string.IsNullOrEmpty(XmlDocumentPath) && Mode == UpdateMode.Remove)
            {
                try
                {
                    document.Load(XmlDocumentPath);
                    // Example: with XmlFragmentPath FilteredTypes/Type[1], the first Type under a
                    // FilteredTypes child of the root is deleted; when nothing matches, the file
                    // is not rewritten.
                    XmlNode node = document.DocumentElement.SelectSingleNode(XmlFragmentPath);
                    if (node != null)
                    {
                        node.ParentNode.RemoveChild(node);
                        document.Save(XmlDocumentPath);
                    }
                }
                catch(Exception)
                {
                    //non-critical failure though documentation should state that removal does nto result in code removal but functionality prevention
                }
            }
            else
            {
                // The fragment is created by the target document, so the nodes parsed into it
                // belong to that document and can be appended without ImportNode.
                XmlDocumentFragment fragment = document.CreateDocumentFragment();
                try
                {
                    document.Load(XmlDocumentPath);

                    XmlDocument fragmentDocument = new XmlDocument();
                    fragmentDocument.Load(XmlFragmentPath);
                    // Example: -ForAutoLoader defaults FragmentXPath to AutoLoader/FilteredTypes,
                    // so only that element is copied, found under the fragment file's root
                    // AutoLoader element.
                    if (string.IsNullOrEmpty(FragmentXPath))
                    {
                        fragment.InnerXml = fragmentDocument.OuterXml;
                    }
                    else
                    {
                        // When the XPath matches nothing, SelectSingleNode returns null; the
                        // resulting exception lands in the catch below and the update is skipped.
                        fragment.InnerXml = fragmentDocument.SelectSingleNode(FragmentXPath).OuterXml;
                    }
                }
                catch (Exception)
                {
                    //couldn't load the fragment, so this is a non-critical failure
                    return;
                }


                // Here XPath is evaluated from the document node, unlike the remove branch, so a
                // relative path such as AutoLoader names the root element itself; no match means
                // no change and no save.
                XmlNode node = document.SelectSingleNode(XPath);

                if (node != null)
                {
                    if (mode == UpdateMode.Add)
                    {
                        // The fragment's first child name serves as a relative XPath that finds an
                        // earlier copy under the target, so repeating the same add replaces the
                        // element rather than duplicating it; only the first same-named child is
                        // removed, and the new one is appended last.
                        XmlNode existingNode = node.SelectSingleNode(fragment.FirstChild.Name);
                        if (existingNode != null)
                        {
                            node.RemoveChild(existingNode);
                        }
                        node.AppendChild(fragment);
                        document.Save(XmlDocumentPath);
                        return;
                    }
                    if (mode == UpdateMode.Remove)
                    {
                        XmlNode existingNode = node.SelectSingleNode(fragment.FirstChild.Name);
                        if (existingNode != null)
                        {
                            node.RemoveChild(existingNode);
                        }
                        document.Save(XmlDocumentPath);
                    }
                }
            }
        }

        #endregion
    }


    class AcqModEdit
    {
        /// <summary>
        /// Returns 0 or a command's nonzero result, 1 after printing usage, or
        /// GetInstrumentsPresent's result when neither the policy nor the updater path ran and
        /// every command returned 0.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            int exitVal = 0;

            ModuleHandler moduleHandler = new ModuleHandler();

            // Holds the insert, remove, modify and policy switches in argument order; arrayIndx
            // counts the filled slots and bounds the command loop.
            string[] insertOrRemoveCmds = new string[20];
            // 20 is an estimated upper bound on the max # of insert/remove commands

            insertOrRemoveCmds[0] = "";
            // Empty strings instead of null matter because the policy check reads the Length of
            // slot 0 even when no command was given.
            insertOrRemoveCmds[1] = "";
            insertOrRemoveCmds[2] = "";
            insertOrRemoveCmds[3] = "";
            insertOrRemoveCmds[4] = "";
            insertOrRemoveCmds[5] = "";
            insertOrRemoveCmds[6] = "";
            insertOrRemoveCmds[7] = "";
            insertOrRemoveCmds[8] = "";
            insertOrRemoveCmds[9] = "";
            insertOrRemoveCmds[10] = "";
            insertOrRemoveCmds[11] = "";
            insertOrRemoveCmds[12] = "";
            insertOrRemoveCmds[13] = "";
            insertOrRemoveCmds[14] = "";
            insertOrRemoveCmds[15] = "";
            insertOrRemoveCmds[16] = "";
            insertOrRemoveCmds[17] = "";
            insertOrRemoveCmds[18] = "";
            insertOrRemoveCmds[19] = "";


            // bFileMod marks a -f command, which sends the version into the fragment file through
            // EditModule instead of into the component file; versionString and removeVersion come
            // from -vi and -vr.
            int arrayIndx = 0;
            bool bFileMod = false;
            bool bQuiet = false;
            string versionString = null;
            bool removeVersion = false;

            XmlFileUpdater updater = new XmlFileUpdater();

            //process parameters
            for (int i = 0; i < args.Length; ++i)
            {
                string argString = args[i];
                // Plain insert and remove switches are stored unchanged, path included, for
                // EditModule to split; -pi and -pr cannot match this test because their second
                // character is p.
                if (argString.StartsWith("-r") || argString.StartsWith("-i"))
                {
                    insertOrRemoveCmds[arrayIndx++] = argString;
                }
                else if (argString.StartsWith("-pr") || argString.StartsWith("-pi"))
                {
                    bool incompleteQuote = false;
                    string switchString = argString.Substring(0,3);
                    string pathStr = argString.Substring(3);
                    pathStr = moduleHandler.TrimQuotes(pathStr, out incompleteQuote);
                    // A quoted path containing a space can arrive as two arguments when its
                    // opening quote was not closed: the arguments -pi"C:\My and Dir\f.xml" consume
                    // the next argument and join with one space into C:\My Dir\f.xml, and the
                    // switch is stored without quotes.
                    if (incompleteQuote)
                    {
                        string leftoverPath = args[++i];
                        leftoverPath = moduleHandler.TrimQuotes(leftoverPath);
                        pathStr = pathStr + " " + leftoverPath;
                    }
                    insertOrRemoveCmds[arrayIndx++] = switchString + pathStr;
                }

                // A -f command is queued like an insert or remove, but EditModule then rewrites
                // the fragment file's VersionString; bFileMod keeps the pre-processing step from
                // also writing the version into the component file.
                if (argString.StartsWith("-f"))
                {
                    insertOrRemoveCmds[arrayIndx++] = argString;
                    bFileMod = true;
                }
                if (argString.StartsWith("-m"))
                {
                    moduleHandler.instrumentType = argString.Substring(2);
                }

                if (argString.StartsWith("-d"))
                {
                    moduleHandler.setDebug(true);
                }

                // -tl and -tc are tested before -t because -t is a prefix of both; -tl targets
                // Bin/AutoLoader.xml under the given root and switches EditModule to its loader
                // sections.
                if (argString.StartsWith("-tl"))
                {
                    string systemRoot = argString.Substring(3);
                    systemRoot = moduleHandler.TrimQuotes(systemRoot);
                    moduleHandler.doLoader = true;
                    moduleHandler.setFile(systemRoot, @"Bin/AutoLoader.xml");
                }
                else if (argString.StartsWith("-tc"))
                {
                    string systemRoot = argString.Substring(3);
                    systemRoot = moduleHandler.TrimQuotes(systemRoot);
                    moduleHandler.doCustomForms = true;
                    
                    // -tc, and -t below, accept either the root directory or the target file
                    // itself.
                    if (Directory.Exists(systemRoot))
                    {
                        moduleHandler.setFile(systemRoot, @"Bin/AcquityComponents.xml");
                    }
                    else
                    {
                        try
                        {
                            if (File.Exists(systemRoot))
                            {
                                string file = Path.GetFileName(systemRoot);
                                // For a file C:\root\Bin\Forms.xml, the parent of its folder,
                                // C:\root, becomes the root and Bin\Forms.xml the relative file,
                                // so ComponentFile is C:\root/Bin\Forms.xml and fragments are
                                // looked up under C:\root/HTML/.
                                string parent = Directory.GetParent(Path.GetDirectoryName(systemRoot)).FullName;
                                moduleHandler.setFile(parent, Path.Combine("Bin", file));
                            }
                        }
                        catch (Exception e)
                        {
                            // Exceptions from the path handling are printed, and parsing continues
                            // with the next argument.
                            Console.WriteLine(e);
                        }
                    }

                }
                else if (argString.StartsWith("-t"))
                {
                    // Plain -t leaves both mode flags off, so EditModule works on the
                    // InstrumentConfig section of the default component file.
                    string systemRoot = argString.Substring(2);
                    systemRoot = moduleHandler.TrimQuotes(systemRoot);
                    if (Directory.Exists(systemRoot))
                    { 
                        moduleHandler.setFile(systemRoot, @"Bin/AcquityComponents.xml");
                    }
                    else
                    {
                        try
                        {
                            if (File.Exists(systemRoot))
                            {

                                string file = Path.GetFileName(systemRoot);
                                string parent = Directory.GetParent(Path.GetDirectoryName(systemRoot)).FullName;
                                moduleHandler.setFile(parent, Path.Combine("Bin", file));
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                        }
                    }
                }
                else if (argString.StartsWith("-n"))
                {
                    // -n names the config file to edit and turns on the policy path, which later
                    // uses only the first queued command; its value gets the same split-quote
                    // joining as -pi and -pr.
                    moduleHandler.doPolicy = true;
                    bool incompleteQuote = false;
                    string newPathStr = argString.Substring(2);
                    newPathStr = moduleHandler.TrimQuotes(newPathStr, out incompleteQuote);
                    if (incompleteQuote)
                    {
                        string newLeftoverPath = args[++i];
                        newLeftoverPath = moduleHandler.TrimQuotes(newLeftoverPath);
                        newPathStr = newPathStr + " " + newLeftoverPath;
                    }
                    moduleHandler.MicrosoftMachinePolicyFile = newPathStr;
                }
                else if (argString.StartsWith("-XPath"))
                {
                    // The value is everything after the first colon, so -XPath:AutoLoader gives
                    // AutoLoader, and the drive colon in -XMLDoc:C:\x.xml survives; with no colon,
                    // IndexOf returns -1 and the whole argument, switch included, is kept.
                    updater.XPath = argString.Substring(argString.IndexOf(":") + 1);
                } 
                else if (argString.StartsWith("-FragmentXPath"))
                {
                    updater.FragmentXPath = argString.Substring(argString.IndexOf(":") + 1);
                }
                else if (argString.StartsWith("-XMLDoc"))
                {
                    updater.XmlDocumentPath = argString.Substring(argString.IndexOf(":") + 1);
                } 
                else if (argString.StartsWith("-AddXMLFragment"))
                {
                    // Each fragment switch sets the mode as well as the path, so when both appear
                    // the later one wins.
                    updater.Mode = XmlFileUpdater.UpdateMode.Add;                    
                    updater.XmlFragmentPath = argString.Substring(argString.IndexOf(":") + 1);
                }
                else if (argString.StartsWith("-RemoveXMLFragment"))
                {
                    updater.Mode = XmlFileUpdater.UpdateMode.Remove;
                    updater.XmlFragmentPath = argString.Substring(argString.IndexOf(":") + 1);
                }
                else if (argString.StartsWith("-ForAutoLoader"))
                {
                    // Defaults are filled only where no value is set yet; an explicit -XPath or
                    // -FragmentXPath given after this switch still overrides, since its setter
                    // runs later.
                    if (string.IsNullOrEmpty(updater.XPath)) { updater.XPath = "AutoLoader"; }
                    if(string.IsNullOrEmpty(updater.FragmentXPath)) { updater.FragmentXPath = "AutoLoader/FilteredTypes"; }
                }

                // The version switches are tested apart from the chain above; quotes are stripped,
                // so -vi"1.30a" gives 1.30a.
                if (argString.StartsWith("-vi"))
                {
                    versionString = argString.Substring(3);
                    versionString = moduleHandler.TrimQuotes(versionString);
                }
                else if (argString.StartsWith("-vr"))
                {
                    removeVersion = true;
                }

                if (argString.StartsWith("-q"))
                {
                    bQuiet = true;
                }
            }

            //pre processing
            if (versionString != null && !bFileMod)
            {
                // The version is written into the component file before any command runs, unless
                // -f redirected it into the fragment file.
                moduleHandler.InsertVersion(versionString);
            }
            else if (removeVersion)
            {
                // -vr takes effect only when the -vi branch above did not run.
                moduleHandler.RemoveVersion();
            }
            
            //Process the fundamental commands
            int commandIndex = 0;
            int cReturn = 0;

            // The policy path ignores every queued command except slot 0.
            if (moduleHandler.doPolicy)
            {
                //Make sure we actually have a policy fragment
                if ((insertOrRemoveCmds[0].Length == 0) || !(insertOrRemoveCmds[0].StartsWith("-pi") || insertOrRemoveCmds[0].StartsWith("-pr")))
                {
                    // With no usable policy command, doPolicy is cleared and nothing else runs
                    // here, which can let the usage text below appear.
                    moduleHandler.doPolicy = false;
                }
                else
                {
                    cReturn = moduleHandler.EditPolicy(insertOrRemoveCmds[0]);
                }
            }
            else if (updater.Ready())
            {
                // Update returns nothing, so cReturn stays 0 on this path.
                updater.Update();
            }
            else
            {
                // Commands run in argument order and stop at the first nonzero return;
                // commandIndex then counts how many ran, and the usage check reads it.
                for (commandIndex = 0; (commandIndex < arrayIndx) && (cReturn == 0); commandIndex++)
                {
                    cReturn = moduleHandler.EditModule(insertOrRemoveCmds[commandIndex], versionString);
                }
            }

            // Usage appears only when no command ran and no policy, updater or version work was
            // requested; -q suppresses it.
            if ((commandIndex == 0) && !moduleHandler.doPolicy && !updater.Ready() && !bQuiet && versionString == null && !removeVersion)
            {
                // Usage shown when no command was processed
                Console.WriteLine("AcquityModuleConfig [-d] [-f<xml>|-i<xml>|-r<xml>] [-m<type>] [-t<path>|-tl<path>|-tc<path>] [-vi(version)|-vr] [-pi<xml>|-pr<xml> -n<policyfilepath>]");
                Console.WriteLine("  -f<xmlfragfile>  modify the xml fragment itself (not acquitymoduleconfig.xml)");
                Console.WriteLine("  -i<xmlfragfile>  insert xml fragment into target file, e.g. -iACQ-BSM/ACQ-BSM.xml");
                Console.WriteLine("  -r<xmlfragfile>  remove xml fragment from target file, e.g. -rACQ-BSM/ACQ-BSM.xml");
                Console.WriteLine("  -m<type>         use only the specified instrument type portion of the xml fragment file");
                Console.WriteLine("  -d               show debug output");
                Console.WriteLine("  -t<path>         insert xml fragment into AcquityModuleConfig.xml in target root path, e.g. c:\\empower\\instruments");
                Console.WriteLine("  -tl<path>        insert xml fragment into AutoLoader.xml in target root path, e.g. c:\\empower\\instruments");
                Console.WriteLine("  -tc<path>        insert xml fragment into CustomForms section of AcquityModuleConfig.xml");
                Console.WriteLine("  -vi<version>     add version string");
                Console.WriteLine("  -vr              remove version string");
                Console.WriteLine("");
                Console.WriteLine("  ------------------------------------------------------------------------------");
                Console.WriteLine("  --- Publisher Policy Support -------------------------------------------------");
                Console.WriteLine("  -pi<xmlfragfile> insert policy xml fragment (from absolute path) into target config file");
                Console.WriteLine("  -pr<xmlfragfile> remove from the target config file, every assembly name listed in the (absolute path) fragment file");
                Console.WriteLine("  -n<policyfile>   absolute path to destination file to be modified");
                Console.WriteLine("  ------------------------------------------------------------------------------");
                Console.WriteLine("");
                Console.WriteLine("Example to change VersionString in ACQ-BSM.xml:");
                Console.WriteLine("  AcquityModuleConfig -fACQ-BSM/ACQ-BSM.xml -vi\"1.30a\" -t\"c:\\empower\\instruments\"");
                Console.WriteLine("");
                Console.WriteLine("Example to insert pertinent contents of ACQ-BSM.xml into AcquityComponents.xml:");
                Console.WriteLine("  AcquityModuleConfig -iACQ-BSM/ACQ-BSM.xml -t\"c:\\empower\\instruments\"");
                Console.WriteLine("");
                Console.WriteLine("Example to insert pertinent contents of W2707.xml into AutoLoader.xml:");
                Console.WriteLine("  AcquityModuleConfig -iW2707/W2707.xml -tl\"c:\\empower\\instruments\"");
                Console.WriteLine("");
                Console.WriteLine("Example to insert subsection of eProduct.xml into AutoLoader.xml:");
                Console.WriteLine("  AcquityModuleConfig -mW1525 -ieProduct.xml -tl\"c:\\empower\\instruments\"");
                Console.WriteLine("");
                Console.WriteLine("Example to change core VersionString in AcquityComponents.xml:");
                Console.WriteLine("  AcquityModuleConfig -vi\"1.30a\" -t\"c:\\empower\\instruments\"");
                Console.WriteLine("");
                Console.WriteLine("Example to install machine policy:");
                Console.WriteLine("  AcquityModuleConfig -pi\"ics_runtime_policy.xml\" -n\"C:\\WINDOWS\\Microsoft.NET\\Framework\\v2.0.50727\\CONFIG\\machine.config\"");
                Console.WriteLine("");
                Console.WriteLine("Example to remove machine policy:");
                Console.WriteLine("  AcquityModuleConfig -pr\"ics_runtime_policy.xml\" -n\"C:\\WINDOWS\\Microsoft.NET\\Framework\\v2.0.50727\\CONFIG\\machine.config\"");
                // This 1 also becomes the exit code through the check below.
                cReturn = 1;
            }

            // Policy and updater runs, and any failure, report cReturn; otherwise the exit code
            // says whether the component file's InstrumentConfig still holds an instrument, which
            // in loader mode is always 0.
            if (moduleHandler.doPolicy || updater.Ready() || (cReturn != 0))
            {
                exitVal = cReturn;
            }
            else
            {
                exitVal = moduleHandler.GetInstrumentsPresent();
            }

            // close only prints a separator line in debug mode.
            moduleHandler.close();

            return exitVal;
        }

    }

}
