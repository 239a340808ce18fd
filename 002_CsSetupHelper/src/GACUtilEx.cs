using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using System.Management;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.XPath;
using System.Globalization;

namespace Talrelor.Deployment.SetupHelper
{
    /// <summary>
    /// Holds static helpers plus the per-instance AssemblyVersion list, which GetAssemblyVersions
    /// fills through a fresh instance per call; every other result passes through the static fields
    /// below or through collections the caller supplies.
    /// </summary>
    [Serializable]
    public class GACUtilEx
    {
        // Latest Version of Talrelor.ACQUITY.Utilities assembly found on the GAC
        public static Version utilityVersion = null;
        /// <summary>
        /// Scratch slot for the highest version seen by the single-file search.
        /// SearchGACRecursivelyEx, SearchGACRecursivelyForTalrelor and SearchGACForTalrelorPseudo
        /// also overwrite it with values read from their tables, so it is only meaningful right
        /// after GetLatestVersion(string) returns.
        /// </summary>
        public static Version latestVersion = null;
        /// <summary>
        /// Set by SearchGACRecursivelyEx to the very table it was given, so after a walk it is the
        /// caller's own Hashtable, updated in place; GetLatestVersionEx returns it.
        /// </summary>
        public static Hashtable modifiedList = new Hashtable();
        /// <summary>
        /// Set at the end of every SearchGACRecursivelyForTalrelor call to the table that call was
        /// given; nothing in this class reads it back.
        /// </summary>
        public static Hashtable talrelorList = new Hashtable();
		/// <summary>
		/// Versions collected by FindGACAssemblyVersions in the order the walk meets the files, one
		/// entry per matching file, so the same version can appear more than once.
		/// </summary>
		public ArrayList AssemblyVersion = new ArrayList();

        /// <summary>
        /// Stop flag for GetAssemblyPathRecursive: once true, every pending level of the recursion
        /// returns without listing more folders. GetAssemblyPath clears it before each search.
        /// </summary>
        public static bool Found = false;
        /// <summary>
        /// The directory, not the file path, that held the first match; it stays empty when nothing
        /// matched.
        /// </summary>
        public static string FoundPath = string.Empty;

        // Name of the Talrelor Utility DLL
        private const string TALRELOR_UTILITY = "Talrelor.ACQUITY.Utilities";

        // Public key token of the Talrelor assemblies
        private const string TALRELOR_PUBLIC_KEY_TOKEN = "6c13fd0b3604de03";

        // Folder marker of the renamed pseudo assemblies
        private const string PSEUDO_PATH = "pseudo";

        // LCID of the en-US culture
        private const int EN_US_LCID = 1033;

        /// <summary>
        /// Import the dll responsible for working with the GAC.
        /// </summary>

        [DllImport("Fusion.dll", CharSet = CharSet.Auto)]
        internal static extern int CreateAssemblyCache(out IAssemblyCache ppAsmCache, uint dwReserved);

        ///<summary>
        ///Get the Assembly version
        /// </summary>
        ///<returns> Assembly Version</returns>
        public static string GetLatestVersion()
        {
            // Path.Combine throws ArgumentNullException here if WinDir is unset, since this
            // overload does not check it. utilityVersion is not reset first, so a second call
            // reports the higher of the new walk and anything found earlier.
            SearchGACRecursively(System.IO.Path.Combine(System.Environment.GetEnvironmentVariable("WinDir"), "Assembly"));

            // A null version means no matching DLL was found, reported as an empty string rather
            // than null.
            if (utilityVersion == null)
                return string.Empty;
            else
                return utilityVersion.ToString();
        }
        ///<summary>
        ///Get the Assembly version(file)
        /// </summary>
        ///<returns> Assembly Version</returns>

        public static string GetLatestVersion(string file)
        {
            // Same null-WinDir behaviour as the overload above: the exception reaches the caller.
            string GACLocation = System.IO.Path.Combine(System.Environment.GetEnvironmentVariable("WinDir"), "Assembly");
            // Clearing first matters because the walker only replaces latestVersion with something
            // higher; a leftover value from an earlier search could otherwise be returned.
            latestVersion = null;
            // The walker swallows exceptions per folder, so an unreadable folder just yields fewer
            // candidates and can lead to an empty result.
            SearchGACRecursively(GACLocation, file);

            if (latestVersion == null)
                return string.Empty;
            else
                return latestVersion.ToString();
        }
        ///<summary>
        ///Used to get the latest version Ex
        ///</summary>
        ///<returns> Version</returns>
        public static Hashtable GetLatestVersionEx(Hashtable list)
        {
            // When WinDir is unset no walk runs and the method returns whatever modifiedList
            // already holds, initially an empty table, not the list passed in.
            string windir = System.Environment.GetEnvironmentVariable("WinDir");
            if (windir != null)
            {
                string GACLocation = System.IO.Path.Combine(windir, "Assembly");
                latestVersion = null;
                SearchGACRecursivelyEx(GACLocation, list);
            }

            // After a walk this is the same object as list, with values raised to the highest
            // version found; keys that matched no file keep their original values.
            return modifiedList;

        }
        ///<summary>
        /// Search the directory recusively 
        /// </summary>
        /// <param name="gacPath">gacPath</param>
        public static void SearchGAC(String gacPath)
        {
            // Fixed two-level scan: only top-level folders whose full path contains
            // TALRELOR_UTILITY are opened, then each of their subfolders, and the files directly
            // inside those. Nothing here catches exceptions, so an unreadable folder or a file
            // that fails to load stops the scan and reaches the caller.
            String[] folders = Directory.GetDirectories(gacPath);

            Version currentVersion = null;

            foreach (String folder in folders)
            {
                if (folder.Contains(TALRELOR_UTILITY))
                {
                    // Each folder there should only be 1 file
                    String[] anotherFolders = Directory.GetDirectories(folder);
                    foreach (String anotherFolder in anotherFolders)
                    {
                        String[] files = Directory.GetFiles(anotherFolder);

                        foreach (String file in files)
                        {
                            if (file.Contains(TALRELOR_UTILITY))
                            {
                                currentVersion = Assembly.ReflectionOnlyLoadFrom(file).GetName().Version;

                                if ((currentVersion.CompareTo(utilityVersion) > 0) || (utilityVersion == null))
                                    utilityVersion = currentVersion;
                            }
                        }
                    }

                }
            }
        }

        ///<summary>
        ///Find acquity assemblies from Gac
        /// </summary>
        ///<returns> Hashtable </returns>
        
        public static Hashtable GetTalrelorAssembliesFromGac()
        {
            // A fresh table per call, keyed by file name with extension and holding the highest
            // version per name; it stays empty when WinDir is unset.
            Hashtable TalrelorAssemblyList = new Hashtable();
            string windir = System.Environment.GetEnvironmentVariable("WinDir");
            if (windir != null)
            {
                string GACLocation = System.IO.Path.Combine(windir, "Assembly");
                SearchGACRecursivelyForTalrelor(GACLocation, TalrelorAssemblyList);
            }

            return TalrelorAssemblyList;
        }


        /// <summary>
        /// Returns file name to highest version, restricted to DLLs whose path contains
        /// TALRELOR_PUBLIC_KEY_TOKEN and whose assembly culture is en-US; the table is empty when
        /// WinDir is unset.
        /// </summary>
        public static Hashtable GetTalrelorPseudoAssembliesFromGAC()
        {

            Hashtable TalrelorAssemblyList = new Hashtable();

            string windir = System.Environment.GetEnvironmentVariable("WinDir");

            if (windir != null)
            {
                string GACLocation = System.IO.Path.Combine(windir, "Assembly");
                SearchGACForTalrelorPseudo(GACLocation, TalrelorAssemblyList);

            }

            return TalrelorAssemblyList;
        }

        /// <summary>
        /// Returns full file paths rather than versions, one per qualifying en-US DLL, so two cache
        /// folders holding the same file name give two entries. The culture of each file is read in
        /// a temporary AppDomain.
        /// </summary>
        public static ArrayList GetTalrelorPseudoAssembliesFromGACEx()
        {

            ArrayList TalrelorAssemblyFilePath = new ArrayList();

            string windir = Environment.GetEnvironmentVariable("WinDir");

            if (windir != null)
            {
                string GACLocation = Path.Combine(windir, "Assembly");
                SearchGACForTalrelorPseudoEx(GACLocation, TalrelorAssemblyFilePath);

            }

            return TalrelorAssemblyFilePath;

        }

        /// <summary>
        /// Returns full paths of files whose path contains both TALRELOR_PUBLIC_KEY_TOKEN and
        /// PSEUDO_PATH, which is what folders moved by RenameAssemblyInCache produce; no extension
        /// or culture check is made.
        /// </summary>
        public static ArrayList GetRenamedPseudoAssemblyList()
        {

            ArrayList RenamedPseudoAssemblyFilePath = new ArrayList();

            string windir = Environment.GetEnvironmentVariable("WinDir");

            if (windir != null)
            {
                string GACLocation = Path.Combine(windir, "Assembly");
                SearchForRenamedPseudoAssemblies(GACLocation, RenamedPseudoAssemblyFilePath);
            }

            return RenamedPseudoAssemblyFilePath;

        }

        /// <summary>
        /// Search the directory recusively 
        /// </summary>
        /// <param name="gacPath">gacPath</param>
        public static void SearchGACRecursively(String gacPath)
        {
            // Unlike the other walkers this one prunes: it descends only into folders whose name
            // starts with "GAC" or whose full path contains TALRELOR_UTILITY. There is no
            // exception handling, so any I/O or load failure ends the whole walk and reaches the
            // caller.
            Version currentVersion = null;

            String[] files = Directory.GetFiles(gacPath);

            foreach (String file in files)
            {
                if (file.Contains(TALRELOR_UTILITY))
                {
                    // The name test runs on the full path and the extension test ignores case
                    // through ToUpper, so any .dll or .DLL file under a folder whose path contains
                    // TALRELOR_UTILITY counts, not only the utility DLL itself.
                    if (Path.GetExtension(file).ToUpper() == ".DLL")
                    {
                        currentVersion = Assembly.ReflectionOnlyLoadFrom(file).GetName().Version;

                        if ((currentVersion.CompareTo(utilityVersion) > 0) || (utilityVersion == null))
                            utilityVersion = currentVersion;
                    }
                }
            }

            String[] anotherFolders = Directory.GetDirectories(gacPath);
            foreach (String anotherFolder in anotherFolders)
            {
                // From the root, GAC_MSIL is entered because of its name and a folder named tmp is
                // not; inside GAC_MSIL only the folder named after the utility matches, and then
                // every folder below it, because the full path now contains the name.
                if (anotherFolder.Contains(TALRELOR_UTILITY) || Path.GetFileName(anotherFolder).StartsWith("GAC"))
                {
                    SearchGACRecursively(anotherFolder);
                }
            }
        }

        public static void SearchGACRecursively(String gacPath, String searchingFile)
        {
            // Folders named TMP or TEMP at any depth, compared without regard to case, are skipped
            // together with their whole subtree. Every other folder is walked with no pruning, so
            // this visits the entire tree under gacPath.
            try
            {
                if ((new DirectoryInfo(gacPath).Name.ToUpper() == "TMP") ||
                    (new DirectoryInfo(gacPath).Name.ToUpper() == "TEMP"))
                    return;

                Version currentVersion = null;

                String[] files = Directory.GetFiles(gacPath);

                foreach (String file in files)
                {
                    // Only the exact file name counts, ignoring case, so searchingFile must
                    // include the extension: "Foo.dll" matches "FOO.DLL", but "Foo" matches
                    // nothing.
                    if (String.Compare(Path.GetFileName(file), searchingFile, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        currentVersion = Assembly.ReflectionOnlyLoadFrom(file).GetName().Version;

                        if ((currentVersion.CompareTo(latestVersion) > 0) || (latestVersion == null))
                            latestVersion = currentVersion;
                    }
                }

                String[] anotherFolders = Directory.GetDirectories(gacPath);

                foreach (String anotherFolder in anotherFolders)
                {
                    // Each subfolder runs its own try, so a failure there ends only that subtree;
                    // a failure at this level abandons the remaining files and subfolders here.
                    SearchGACRecursively(anotherFolder, searchingFile);
                }
            }
            catch (Exception ex)
            {
          
            }
        }
        ///<summary>
        ///Gets the List of Versions
        /// </summary>
        ///<returns> array list</returns>
        
        public static ArrayList GetAssemblyVersions(string assembly)
        {
            // Builds a new instance on each call so AssemblyVersion starts empty; with WinDir
            // unset the returned list is simply empty.
            string windir = System.Environment.GetEnvironmentVariable("WinDir");
            GACUtilEx gacUtilEx = new GACUtilEx();
            if (windir != null)
            {
                string GACLocation = System.IO.Path.Combine(windir, "Assembly");

                gacUtilEx.FindGACAssemblyVersions(GACLocation, assembly);
            }
            return gacUtilEx.AssemblyVersion;

        }
        ///<summary>
        ///Finds the Versions of the Assemblies Searching in the GAC
        /// </summary>
        public void FindGACAssemblyVersions(string gacPath, string assembly)
        {
            try
            {
                if ((new DirectoryInfo(gacPath).Name.ToUpper() == "TMP") ||
                    (new DirectoryInfo(gacPath).Name.ToUpper() == "TEMP"))
                    return;

                Version currentVersion = null;


                String[] files = Directory.GetFiles(gacPath);

                foreach (String file in files)
                {
                    if (String.Compare(Path.GetFileName(file), assembly, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        currentVersion = Assembly.ReflectionOnlyLoadFrom(file).GetName().Version;
                        // Every match is appended, not compared, so the list has one entry per
                        // copy: the same file name in two version folders gives two versions,
                        // possibly equal.
                        AssemblyVersion.Add(currentVersion);
                        
                    }
                }

                String[] anotherFolders = Directory.GetDirectories(gacPath);

                foreach (String anotherFolder in anotherFolders)
                {
                    // Recursive calls run on this same instance, so every level appends to one
                    // AssemblyVersion list.
                    FindGACAssemblyVersions(anotherFolder, assembly);
                }
            }
            catch (Exception ex)
            {
               
            }
        }
        ///<summary>
        ///Search the Directory
        /// </summary>
        /// <param name="assembly"> Name of the File </param>
        public static string GetAssemblyPath(string assembly)
        {
            // Found and FoundPath are reset before the walk because GetAssemblyPathRecursive stops
            // as soon as Found is true, and a stale true would end the new search at once. An
            // empty string comes back when WinDir is unset or nothing matches.
            string windir = System.Environment.GetEnvironmentVariable("WinDir");
            FoundPath = string.Empty;
            Found = false;
            if (windir != null)
            {
                string GACLocation = System.IO.Path.Combine(windir, "Assembly");
                latestVersion = null;
                GetAssemblyPathRecursive(GACLocation, assembly);
            }

            return FoundPath;
        }

        public static void SearchGACRecursivelyEx(String gacPath, Hashtable searchingFiles)
        {
            try
            {
                //checking for TMP or TEMP folder
                if ((new DirectoryInfo(gacPath).Name.ToUpper() == "TMP") ||
                    (new DirectoryInfo(gacPath).Name.ToUpper() == "TEMP"))
                    return;

                Version currentVersion = null;
                //getting all the files in the directory

                String[] files = Directory.GetFiles(gacPath);

                foreach (String file in files)
                {
                    string FileName = Path.GetFileName(file);

                    // Contains uses the table's own comparer, so whether "foo.dll" matches a key
                    // "Foo.dll" depends on how the caller built the table. A value that is not a
                    // Version reads as null through the as cast, so the first file found replaces
                    // it.
                    if (searchingFiles.Contains(FileName))
                    {
                        currentVersion = Assembly.ReflectionOnlyLoadFrom(file).GetName().Version;
                        latestVersion = searchingFiles[FileName] as Version;

                        if ((currentVersion.CompareTo(latestVersion) > 0) || (latestVersion == null))
                        {
                            // Changing the table here does not disturb the loop, which enumerates
                            // the file array rather than the table; removing before adding keeps
                            // one entry per name, because Hashtable.Add throws on an existing key.
                            searchingFiles.Remove(Path.GetFileName(file));
                            searchingFiles.Add(Path.GetFileName(file), currentVersion);
                        }
                    }
                }

                String[] anotherFolders = Directory.GetDirectories(gacPath);

                foreach (String anotherFolder in anotherFolders)
                {
                    SearchGACRecursivelyEx(anotherFolder, searchingFiles);
                }
            }
            catch (Exception ex)
            {
                // On failure the scan of this folder stops and a localized message is logged; the
                // assignment below still runs.
                Logger.WriteToAllLogsEx(Program.ResourceManager.GetString("ICI_Error_Retrieve_ICS_Gac_Version"));
            }

            // Runs at every recursion level with the same table reference, so modifiedList ends up
            // as the caller's table; an early return for a TMP or TEMP folder skips this line.
            modifiedList = searchingFiles;

        }

        //  Function that gets Talrelor Assemblies from the GAC

        public static void SearchGACRecursivelyForTalrelor(String gacPath, Hashtable talrelorAssemblyList)
        {
            // Unlike SearchGACRecursivelyEx, the table usually starts empty and gains a key for
            // each qualifying DLL name, so the result maps every such file name to the highest
            // version found anywhere in the tree. Exceptions are swallowed per level without
            // logging.
            try
            {
                //checking for TMP or TEMP folder
                if ((new DirectoryInfo(gacPath).Name.ToUpper() == "TMP") ||
                    (new DirectoryInfo(gacPath).Name.ToUpper() == "TEMP"))
                    return;

                Version currentVersion = null;

                //getting all the files in the directory

                String[] files = Directory.GetFiles(gacPath);

                foreach (String file in files)
                {
                    string fileName = Path.GetFileName(file);

                    string extension = Path.GetExtension(file);

                    // The token is matched anywhere in the full path, not in the loaded assembly's
                    // identity, and the extension test ignores case through ToLower.
                    if ((extension != null) && (file.Contains(TALRELOR_PUBLIC_KEY_TOKEN) && (extension.ToLower() == ".dll")))
                    {
                        currentVersion = Assembly.ReflectionOnlyLoadFrom(file).GetName().Version;

                        if (fileName != null)
                        {
                            latestVersion = talrelorAssemblyList[fileName] as Version;


                            if ((currentVersion.CompareTo(latestVersion) > 0) || (latestVersion == null))
                            {
                                if (talrelorAssemblyList.ContainsKey(fileName))
                                    talrelorAssemblyList.Remove(fileName);

                                talrelorAssemblyList.Add(fileName, currentVersion);

                            }
                        }
                    }
                }

                String[] anotherFolders = Directory.GetDirectories(gacPath);
                
                foreach (String anotherFolder in anotherFolders)
                {
                    SearchGACRecursivelyForTalrelor(anotherFolder, talrelorAssemblyList);
                }
            }
            catch (Exception ex)
            {

            }

            // Runs after the try/catch at every level not skipped as TMP or TEMP, so talrelorList
            // ends as the caller's table even when a level failed.
            talrelorList = talrelorAssemblyList;

        }


        //  Function that gets Talrelor Pseudo Assemblies from the GAC

        public static void SearchGACForTalrelorPseudo(String gacPath, Hashtable talrelorAssemblyList)
        {
            // Same walk and key rules as SearchGACRecursivelyForTalrelor, with one more filter:
            // only assemblies whose culture LCID equals EN_US_LCID are recorded, so
            // neutral-culture DLLs, which report the invariant culture's different LCID, are left
            // out. Failures are logged with the exception message.
            try
            {
                //checking for TMP or TEMP folder
                if ((new DirectoryInfo(gacPath).Name.ToUpper() == "TMP") ||
                    (new DirectoryInfo(gacPath).Name.ToUpper() == "TEMP"))
                    return;

                Version currentVersion = null;

                //getting all the files in the directory

                String[] files = Directory.GetFiles(gacPath);

                foreach (String file in files)
                {
                    //getiing the filename
                    string fileName = Path.GetFileName(file);

                    string extension = Path.GetExtension(file);

                    if ((extension != null) && (file.Contains(TALRELOR_PUBLIC_KEY_TOKEN) && (extension.ToLower() == ".dll")))
                    {
                        // Culture and version come from two separate ReflectionOnlyLoadFrom calls
                        // in the current AppDomain; an exception from either ends this folder's
                        // scan, and the remaining files here are not checked.
                        int cultureId = Assembly.ReflectionOnlyLoadFrom(file).GetName().CultureInfo.LCID;

                        currentVersion = Assembly.ReflectionOnlyLoadFrom(file).GetName().Version;

                        if (fileName != null && cultureId == EN_US_LCID)
                        {
                            latestVersion = talrelorAssemblyList[fileName] as Version;


                            if ((currentVersion.CompareTo(latestVersion) > 0) || (latestVersion == null))
                            {
                                if (talrelorAssemblyList.ContainsKey(fileName))
                                    talrelorAssemblyList.Remove(fileName);

                                talrelorAssemblyList.Add(fileName, currentVersion);

                            }
                        }

                    }
                }

                String[] anotherFolders = Directory.GetDirectories(gacPath);
                foreach (String anotherFolder in anotherFolders)
                {
                    SearchGACForTalrelorPseudo(anotherFolder, talrelorAssemblyList);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }

        }

        //  Function that gets Talrelor Pseudo Assemblies from the GAC Ex used in Assembly Converter

        public static void SearchGACForTalrelorPseudoEx(String gacPath, ArrayList talrelorAssemblyList)
        {
            // Collects full paths instead of versions, so no highest-version selection happens and
            // every qualifying copy is listed.
            try
            {
                //checking for TMP or TEMP folder
                if ((new DirectoryInfo(gacPath).Name.ToUpper() == "TMP") ||
                    (new DirectoryInfo(gacPath).Name.ToUpper() == "TEMP"))
                    return;


                //getting all the files in the directory

                String[] files = Directory.GetFiles(gacPath);

                foreach (String file in files)
                {
                    //getiing the filename
                    string fileName = Path.GetFileName(file);

                    string extension = Path.GetExtension(file);

                    if ((extension != null) && (file.Contains(TALRELOR_PUBLIC_KEY_TOKEN) && (extension.ToLower() == ".dll")))
                    {
                        // Each candidate gets its own AppDomain. The path goes in as domain data
                        // under "assembly", LoaderCallback runs inside the new domain and writes
                        // the LCID back under "culture", and unloading the domain afterwards
                        // discards the assembly loaded there. The key names here and in
                        // LoaderCallback must stay identical.
                        AppDomain newDomain = AppDomain.CreateDomain("PseudoAppDomain");
                        newDomain.SetData("assembly", file);
                        newDomain.DoCallBack(new CrossAppDomainDelegate(LoaderCallback));
                        // If LoaderCallback failed or got no path, "culture" was never set, so
                        // GetData returns null and Convert.ToInt32(null) gives 0. That fails the
                        // EN_US_LCID test below, and the file is skipped instead of the scan
                        // stopping.
                        int cultureId = Convert.ToInt32(newDomain.GetData("culture"));
                        AppDomain.Unload(newDomain);

                        if (fileName != null && cultureId == EN_US_LCID)
                        {
                            // The full path is stored, which is the form RemoveAssemblyFromCache
                            // and RenameAssemblyInCache take as input.
                            talrelorAssemblyList.Add(file);

                        }

                    }
                }

                String[] anotherFolders = Directory.GetDirectories(gacPath);
                foreach (String anotherFolder in anotherFolders)
                {
                    SearchGACForTalrelorPseudoEx(anotherFolder, talrelorAssemblyList);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }


        }

        //  Function that gets renamed Talrelor Pseudo Assemblies from the GAC

        public static void SearchForRenamedPseudoAssemblies(String gacPath, ArrayList talrelorAssemblyList)
        {
            try
            {
                //checking for TMP or TEMP folder
                if ((new DirectoryInfo(gacPath).Name.ToUpper() == "TMP") ||
                    (new DirectoryInfo(gacPath).Name.ToUpper() == "TEMP"))
                    return;


                //getting all the files in the directory

                String[] files = Directory.GetFiles(gacPath);

                foreach (String file in files)
                {
                    //getiing the filename
                    string fileName = Path.GetFileName(file);

                    // Matches on text alone: any file of any extension whose full path contains
                    // both TALRELOR_PUBLIC_KEY_TOKEN and PSEUDO_PATH is listed, including files in
                    // subfolders of a moved folder. string.Contains is ordinal, so the match is
                    // case-sensitive.
                    if (file.Contains(TALRELOR_PUBLIC_KEY_TOKEN) && file.Contains(PSEUDO_PATH) && fileName != null)
                    {
                        talrelorAssemblyList.Add(file);
                    }
                }

                String[] anotherFolders = Directory.GetDirectories(gacPath);
                foreach (String anotherFolder in anotherFolders)
                {
                    SearchForRenamedPseudoAssemblies(anotherFolder, talrelorAssemblyList);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }


        }

        //  Function to remove Talrelor Assembly from the GAC

        public static void RemoveAssemblyFromCache(ArrayList assemblyList)
        {
            // Works in three passes over assemblyList: delete matching values from
            // HKCR\Installer\Assemblies\Global, uninstall each assembly through Fusion, then
            // delete the file if it still exists. Each step logs and continues per item, so one
            // failure does not stop the rest. Nothing runs unless CreateAssemblyCache returns 0.
            IAssemblyCache gac = null;

            int hr = CreateAssemblyCache(out gac, 0);
            AssemblyCacheUninstall disposition = AssemblyCacheUninstall.Unknown;

            ArrayList valueNames = new ArrayList();

            string GlobalClassRoot = "Installer\\Assemblies\\Global";
            // Opened for writing; OpenSubKey returns null when the key is absent, and each later
            // use checks for that.
            RegistryKey installerKey = Registry.ClassesRoot.OpenSubKey(GlobalClassRoot, true);

            if (hr == 0)
            {
                //getting the value names in the class root
                try
                {
                    if (installerKey != null)
                    {
                        // The names are read once, before any deletion, so every path in
                        // assemblyList is compared against the same snapshot.
                        foreach (string value in installerKey.GetValueNames())
                        {
                            valueNames.Add(value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteToErrorLog(ex.Message); 
                }


                //now we have ArrayLis of Key Value names 
                //Now deleting Assemblies with the cultex value=en-US from the Value Names.

                foreach (string filepath in assemblyList)
                {
                    // A value is deleted when its name contains the file name without extension
                    // and, ignoring case, the text CULTURE="EN-US". For example,
                    // ...\Foo.resources.dll gives Foo.resources, and as a substring test it also
                    // matches names that merely contain it. Deleting a value already removed for
                    // an earlier path throws, and the catch writes that to the console.
                    foreach (string valuename in valueNames)
                    {
                        try
                        {
                            // Talrelor Assembly removed only for en-US culture
                            if ((filepath != null) &&
                                (valuename.Contains(Path.GetFileNameWithoutExtension(filepath))) &&
                                (valuename.ToUpper().Contains("CULTURE=\"EN-US\"")) &&
                                installerKey != null)
                                installerKey.DeleteValue(valuename);
                        }
                        catch (Exception ex)
                        {

                            Console.WriteLine(ex);
                        }

                    }
                }

                //Close the class root

                if (installerKey != null)
                    installerKey.Close();


                //Removing the actual assemblies from the GAC

                try
                {
                    foreach (string filepath in assemblyList)
                    {
                        // Example of assembly reference: MyNamespace.MyClass,Culture=neutral, PublicKeyToken=0123456abcdef, Version=1.2.3.4

                        try
                        {
                            Assembly assembly = Assembly.ReflectionOnlyLoadFrom(filepath);
                            ProcessorArchitecture architecture = assembly.GetName().ProcessorArchitecture;

                            // The assembly name reports None when it carries no architecture; if
                            // AssemblyMetaData.ReadFile reports TargetPlatform.AnyCpu, MSIL is
                            // used instead. Every other None case goes into the name as None.
                            if(architecture == ProcessorArchitecture.None && AssemblyMetaData.ReadFile(assembly.Location).Platform == AssemblyMetaData.TargetPlatform.AnyCpu)
                                 architecture = ProcessorArchitecture.MSIL;

                            string assemblyName = string.Format("{0}, ProcessorArchitecture={1}", assembly.FullName, architecture);
                            // Called with flags 0 and no install reference. A negative HRESULT is
                            // turned into an exception and logged, and the file deletion below is
                            // still attempted; the disposition is not inspected, so an outcome
                            // such as StillInUse is not treated as a failure.
                            hr = gac.UninstallAssembly(0, assemblyName, IntPtr.Zero, out disposition);
                            if (hr < 0)
                                Marshal.ThrowExceptionForHR(hr);
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteToErrorLog(ex.Message);
                        }


                        try
                        {

                            // Independent of the uninstall result; File.Exists turns this into a
                            // no-op when the file is already gone.
                            if (File.Exists(filepath))
                                File.Delete(filepath);

                        }
                        catch (Exception ex)
                        {
                            Logger.WriteToErrorLog(ex.Message);
                    
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteToErrorLog(ex.Message);
                }
            }

        }

        // Function to Rename Talrelor Assembly in GAC

        public static void RenameAssemblyInCache(ArrayList assemblyList)
        {
            // Shares the registry pass with RemoveAssemblyFromCache, then moves each file's
            // containing folder instead of uninstalling, so the files stay on disk under a new
            // folder name. Nothing runs unless CreateAssemblyCache returns 0, although the cache
            // object itself is not used here.
            IAssemblyCache gac = null;
            int hr = CreateAssemblyCache(out gac, 0);

            ArrayList valueNames = new ArrayList();

            string GlobalClassRoot = "Installer\\Assemblies\\Global";
            RegistryKey installerKey = Registry.ClassesRoot.OpenSubKey(GlobalClassRoot, true);

            if (hr == 0)
            {
                //getting the value names in the class root
                try
                {
                    if (installerKey != null)
                    {
                        foreach (string value in installerKey.GetValueNames())
                        {
                            valueNames.Add(value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteToErrorLog(ex.Message); 
                }


                //now we have ArrayLis of Key Value names 
                //Now deleting Assemblies with the cultex value=en-US from the Value Names.

                foreach (string filepath in assemblyList)
                {
                    foreach (string valuename in valueNames)
                    {
                        try
                        {
                            // Remove the registry value of the Talrelor Assembly only for en-US culture
                            if ((filepath != null) &&
                                (valuename.Contains(Path.GetFileNameWithoutExtension(filepath))) &&
                                (valuename.ToUpper().Contains("CULTURE=\"EN-US\"")) &&
                                installerKey != null)
                                installerKey.DeleteValue(valuename);
                        }
                        catch (Exception ex)
                        {

                            Console.WriteLine(ex);
                        }

                    }
                }

                //Close the class root

                if (installerKey != null)
                    installerKey.Close();


                // Renaming Talrelor en-US Assemblies to pseudo at the location in GAC
                
                try
                {
                    foreach (string filepath in assemblyList)
                    {
                        try
                        {
                            string fileDirectory = Path.GetDirectoryName(filepath);
                            if (fileDirectory != null)
                            {
                                string changedDirectory = fileDirectory.Replace("en-US", "pseudo");

                                // The whole folder moves, taking other files in it along. When two
                                // paths in the list share a folder, the first move succeeds and
                                // the second throws because the source no longer exists; that
                                // error is logged.
                                Directory.Move(fileDirectory, changedDirectory);
                            }

                        }
                        catch (Exception ex)
                        {
                            Logger.WriteToErrorLog(ex.Message);

                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteToErrorLog(ex.Message);
                }
            }

        }

        // Function to Restore Talrelor Assembly in GAC

        public static void RestorePseudoAssemblyInCache(ArrayList assemblyList)
        {
            
            // Restoring Talrelor en-US Assemblies from pseudo at the location in GAC
            try
            {
                // Reverses the rename: every "pseudo" in each file's directory path becomes
                // "en-US", and the folder is moved back. It needs no Fusion handle and does not
                // recreate the registry values the rename deleted. Paths that share a folder
                // behave as in RenameAssemblyInCache, where only the first move succeeds.
                foreach (string filepath in assemblyList)
                {
                    try
                    {
                        string fileDirectory = Path.GetDirectoryName(filepath);
                        if (fileDirectory != null)
                        {
                            string changedDirectory = fileDirectory.Replace("pseudo", "en-US");

                            Directory.Move(fileDirectory, changedDirectory);
                        }

                    }
                    catch (Exception ex)
                    {
                        Logger.WriteToErrorLog(ex.Message);

                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
        } 

        //  Function that finds the GAC folder holding the given assembly

        public static void GetAssemblyPathRecursive(String gacPath, String assembly)
        {
            // Depth-first search that stops at the first directory containing a file named
            // assembly, compared without regard to case. The break leaves the file loop, the Found
            // check skips this folder's subfolders, and the check inside the loop stops siblings
            // once a deeper call has set Found. Which copy wins depends on enumeration order, and
            // results come back only through Found and FoundPath.
            try
            {
                //checking for TMP or TEMP folder
                if ((new DirectoryInfo(gacPath).Name.ToUpper() == "TMP") ||
                    (new DirectoryInfo(gacPath).Name.ToUpper() == "TEMP"))
                    return;

                //getting all the files in the directory

                String[] files = Directory.GetFiles(gacPath);

                foreach (String file in files)
                {
                    if (String.Compare(Path.GetFileName(file), assembly, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        FoundPath = gacPath;
                        Found = true;
                        break;
                    }
                }
                if (Found)
                    return;
                String[] anotherFolders = Directory.GetDirectories(gacPath);

                foreach (String anotherFolder in anotherFolders)
                {
                    if (Found)
                        return;
                    
                    GetAssemblyPathRecursive(anotherFolder, assembly);
                }
            }
            catch (Exception ex)
            {
          
            }

            return;
        }

        /// <summary>
        /// Remove all the policy.1.23.talrelor.otk.reporting assemblies from cache
        /// </summary>
        public static void RemovePolicyAssemblyFromCache()
        {
            // flag to check whther the assemblies needs to be removed
            bool removeAssemblies = false;

            // policy.1.23 Talrelor* assembly list to be removed from GAC
            ArrayList talrelorPolicyAssemblyList = new ArrayList();
            // Ten fixed simple names are uninstalled, but only if at least one registry value
            // containing either policy prefix was found and deleted first; with no such value the
            // cache is left untouched. The names carry no version, culture or token.
            talrelorPolicyAssemblyList.Add("policy.1.23.Talrelor.ACQUITY.CommonForms");
            talrelorPolicyAssemblyList.Add("policy.1.23.Talrelor.ACQUITY.CounterControl");
            talrelorPolicyAssemblyList.Add("policy.1.23.Talrelor.ACQUITY.LogWriter");
            talrelorPolicyAssemblyList.Add("policy.1.30.Talrelor.ACQUITY.LogWriter");
            talrelorPolicyAssemblyList.Add("policy.1.23.Talrelor.ACQUITY.PlotControl");
            talrelorPolicyAssemblyList.Add("policy.1.23.Talrelor.ACQUITY.Remote");
            talrelorPolicyAssemblyList.Add("policy.1.23.Talrelor.ACQUITY.RemoteStatusClient");
            talrelorPolicyAssemblyList.Add("policy.1.23.Talrelor.ACQUITY.StatusCollator");
            talrelorPolicyAssemblyList.Add("policy.1.23.Talrelor.ACQUITY.Utilities");
            talrelorPolicyAssemblyList.Add("policy.1.23.Talrelor.ACQUITYPlot");
            
            
            // Get Gac
            IAssemblyCache gac = null;
            // A non-zero HRESULT here skips both the registry cleanup and the uninstall.
            int hr = CreateAssemblyCache(out gac, 0);

            // initilize disposition
            AssemblyCacheUninstall disposition = AssemblyCacheUninstall.Unknown;
            if (hr == 0)
            {
                // Get Installer Assemblies global registry key value names
                try
                {
                    string GlobalClassRoot = "Installer\\Assemblies\\Global";
                    RegistryKey installerKey = Registry.ClassesRoot.OpenSubKey(GlobalClassRoot, true);
                    if (installerKey != null)
                    {
                        // DeleteValue inside this loop does not disturb it, because GetValueNames
                        // returns an array built before the first deletion.
                        foreach (string value in installerKey.GetValueNames())
                        {
                            if ((value.Contains("policy.1.23.Talrelor")) ||
                                (value.Contains("policy.1.30.Talrelor")))
                            {
                                removeAssemblies = true;
                                installerKey.DeleteValue(value);
                            }
                        }

                        installerKey.Close();
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteToErrorLog(ex.Message);

                }

                // Remove policy.1.23.talrelor assemblies from the GAC
                try
                {
                    if (removeAssemblies)
                    {
                        foreach (string assemblyName in talrelorPolicyAssemblyList)
                        {
                            try
                            {
                                // Each name is tried on its own: a negative HRESULT becomes an
                                // exception, is logged, and the loop moves to the next name.
                                hr = gac.UninstallAssembly(0, assemblyName, IntPtr.Zero, out disposition);
                                if (hr < 0)
                                    Marshal.ThrowExceptionForHR(hr);
                            }
                            catch (Exception ex)
                            {
                                Logger.WriteToErrorLog(ex.Message);

                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteToErrorLog(ex.Message);

                }
            }
        }

        // Callback to bypass failure to get LCID on referenceonly assemblies

        public static void LoaderCallback()
        {
            // Runs inside the AppDomain created by SearchGACForTalrelorPseudoEx and talks to it
            // only through the domain's named data slots: it reads the path from "assembly" and
            // writes the LCID as an int to "culture". On any failure it writes nothing, which the
            // caller reads as LCID 0.
            try
            {
                string file = AppDomain.CurrentDomain.GetData("assembly") as string;

                if (file != null)
                {
                    int cultureId = Assembly.ReflectionOnlyLoadFrom(file).GetName().CultureInfo.LCID;
                    AppDomain.CurrentDomain.SetData("culture", cultureId);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message); 
            }
        }

        #region Assembly cache interop
        /// <summary>
        /// Flag values for the dwFlags of InstallAssembly; InstallAssembly is not called anywhere
        /// in this class.
        /// </summary>
        public enum AssemblyCommitFlags : int
        {
            Default = 0x1,
            Force = 0x2,
        }

        /// <summary>
        /// Disposition codes written by UninstallAssembly. Unknown serves only as the starting
        /// value before a call, and the callers here do not branch on the result.
        /// </summary>
        public enum AssemblyCacheUninstall : int
        {
            Unknown = 0x00000000,
            Uninstalled = 0x00000001,
            StillInUse = 0x00000002,
            AlreadyUninstalled = 0x00000003,
            DeletePending = 0x00000004,
            HasInstallReference = 0x00000005,
            ReferenceNotFound = 0x00000006,
        }
        /// <summary>
        /// Interface used to commit an assembly to the CRI assembly cache
        /// </summary>
        [ComImport, Guid("e707dcde-d1cd-11d2-bab9-00c04f8eceae"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IAssemblyCache
        {
            /// <summary>
            /// Keep these methods in this order: for an IUnknown-based ComImport interface the
            /// declaration order maps to the native vtable slots, so reordering or removing one
            /// would call the wrong native function. PreserveSig returns the HRESULT as an int
            /// instead of throwing, which is why callers check hr &lt; 0 themselves.
            /// </summary>
            [PreserveSig]
            int UninstallAssembly(uint dwFlags,
                [MarshalAs(UnmanagedType.LPWStr)]string pszAssemblyName,
                IntPtr pvReserved,
                out AssemblyCacheUninstall pulDisposition);

            [PreserveSig]
            int QueryAssemblyInfo(uint dwFlags,
                [MarshalAs(UnmanagedType.LPWStr)]string pszAssemblyName,
                IntPtr pAsmInfo);

            [PreserveSig]
            int CreateAssemblyCacheItem(uint dwFlags,
                IntPtr pvReserved,
                out IntPtr ppAsmItem,
                [MarshalAs(UnmanagedType.LPWStr)]string pszAssemblyName);

            [PreserveSig]
            int CreateAssemblyScavenger(out object ppAsmScavenger);

            [PreserveSig]
            int InstallAssembly(int dwFlags, [MarshalAs(UnmanagedType.LPWStr)]string pszManifestFilePath, IntPtr pvReserved);
        }
        #endregion
    }
}
