/*
 * Builds a throwaway host folder by sourcing a shell script that lays out Windows-like directories
 * and Mono settings, keeping six of the environment variables it exports. Tests then fill that
 * folder with strong-named GAC assemblies, installation files and registry values, stored in the
 * form Mono uses for its registry. Programs under test run under mono with those variables laid
 * over the inherited environment, so the folder stands in as their Windows directory and registry.
 * The expected order is: construct, call InstallIcs or the writers, run a program, then read
 * configs, logs or values back, and finally Dispose to delete the folder. Parallelization is
 * disabled, so tests in the assembly run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SetupTools.Tests
{
    /// <summary>
    /// A stand-in Windows host laid out by stubs/windows-host.sh in a folder of its own,
    /// with an ICS installation the tests write into it.
    /// </summary>
    public class WindowsHost : IDisposable
    {
        /// <summary>
        /// Joined to UninstallKey to form the uninstall entry that InstallIcs fills and tests read
        /// back.
        /// </summary>
        public const string BsmProductCode = "{C40F7A47-19C6-4005-AA94-037E7BFC0F95}";
        public const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        public const string InstrumentsKey = @"SOFTWARE\Wow6432Node\Talrelor\Instruments";

        /// <summary>
        /// The key that strong-names the written assemblies, as GAC assemblies are.
        /// </summary>
        private static readonly StrongNameKeyPair KeyPair = new StrongNameKeyPair(new RSACryptoServiceProvider(1024).ExportCspBlob(true));

        public WindowsHost()
        {
            // A fresh GUID in "N" form gives each host its own folder under the temp path, so one
            // host's files and registry never mix with another's.
            Root = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N"));
            Environment = new Dictionary<string, string>();
            // Inside bash -c, $0 is the script and $1 is Root. The script's own output goes to
            // /dev/null, so stdout carries only what env prints afterwards, one NAME=value pair
            // per line.
            ProcessStartInfo startInfo = new ProcessStartInfo("bash", "-c \"source \\\"$0\\\" \\\"$1\\\" > /dev/null && env\" \"" + Script + "\" \"" + Root + "\"");
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            using (Process process = Process.Start(startInfo))
            {
                foreach (string line in process.StandardOutput.ReadToEnd().Split('\n'))
                {
                    string name = line.Split('=')[0];
                    // Only these six variables are kept. Both spellings of windir are listed so
                    // the child programs get the one they look for.
                    if (Array.IndexOf(new[] { "WinDir", "windir", "TEMP", "TMP", "MONO_REGISTRY_PATH", "MONO_CFG_DIR" }, name) >= 0)
                    {
                        Environment[name] = line.Substring(name.Length + 1);
                    }
                }

                // Output is read to the end before waiting, so a full pipe cannot block the script
                // while this method waits for it to exit.
                process.WaitForExit();
            }

            // This throws KeyNotFoundException if the script did not export WinDir, which stops
            // the test at construction.
            WinDir = Environment["WinDir"];
            Ics = Path.Combine(Root, "Program Files/Talrelor Instruments");
        }

        public string Root { get; private set; }

        public string WinDir { get; private set; }

        public string Ics { get; private set; }

        public Dictionary<string, string> Environment { get; private set; }

        public string MachineConfig
        {
            get { return Path.Combine(Environment["MONO_CFG_DIR"], "mono/4.5/machine.config"); }
        }

        public string DotNet4MachineConfig
        {
            get { return Path.Combine(WinDir, "Microsoft.NET/Framework/v4.0.30319/Config/machine.config"); }
        }

        /// <summary>
        /// Walks up from the test binaries' folder until a parent holds stubs/windows-host.sh, so
        /// tests find the script wherever the build places them.
        /// </summary>
        private static string Script
        {
            get
            {
                DirectoryInfo folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(folder.FullName, "stubs/windows-host.sh")))
                {
                    folder = folder.Parent;
                }

                return Path.Combine(folder.FullName, "stubs/windows-host.sh");
            }
        }

        public void Dispose()
        {
            // Recursive delete removes everything the test wrote: assemblies, installation files,
            // registry folders and logs.
            Directory.Delete(Root, true);
        }

        /// <summary>
        /// Puts an assembly of the version (and culture) into the GAC folder.
        /// </summary>
        public void Gac(string name, string version, string culture = null)
        {
            WriteAssembly(Path.Combine(WinDir, "Assembly/GAC_MSIL", name, version + "_" + culture + "_6c13fd0b3604de03", name + ".dll"), version, culture);
        }

        /// <summary>
        /// Writes an empty strong-named assembly of the version (and culture), with a version resource.
        /// </summary>
        public static void WriteAssembly(string path, string version, string culture = null)
        {
            string folder = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            Directory.CreateDirectory(folder);
            AssemblyName assemblyName = new AssemblyName(name);
            assemblyName.Version = new Version(version);
            assemblyName.KeyPair = KeyPair;
            // When culture is null, CultureInfo is left unset, so the assembly is culture-neutral.
            if (culture != null)
            {
                assemblyName.CultureInfo = new CultureInfo(culture);
            }

            AssemblyBuilder builder = AppDomain.CurrentDomain.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Save, folder);
            builder.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyInformationalVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { version }));
            builder.DefineVersionInfoResource();
            builder.DefineDynamicModule(name, Path.GetFileName(path));
            builder.Save(Path.GetFileName(path));
        }

        /// <summary>
        /// Writes an HKLM value into the host's registry, as Mono keeps it (a values.xml a key).
        /// </summary>
        public void SetValue(string key, string name, object value, string hive = "LocalMachine")
        {
            string file = ValuesFile(key, hive);
            XmlDocument values = new XmlDocument();
            // An existing values.xml is extended rather than replaced, so several values for one
            // key collect in one file.
            if (File.Exists(file))
            {
                values.Load(file);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                values.LoadXml("<values />");
            }

            XmlElement element = values.CreateElement("value");
            element.SetAttribute("name", name);
            // Only an int is stored with type "int". Every other object is stored as a string
            // through ToString.
            element.SetAttribute("type", value is int ? "int" : "string");
            element.InnerText = value.ToString();
            // A new element is always appended, even if the name already exists. GetValue returns
            // the first match, so the earliest write of a name wins when it is read back.
            values.DocumentElement.AppendChild(element);
            values.Save(file);
        }

        /// <summary>
        /// Reads an HKLM value of the host's registry; null when absent.
        /// </summary>
        public string GetValue(string key, string name, string hive = "LocalMachine")
        {
            string file = ValuesFile(key, hive);
            if (!File.Exists(file))
            {
                return null;
            }

            XmlDocument values = new XmlDocument();
            values.Load(file);
            // Only the first value with this name is returned, as its raw text whatever its stored
            // type.
            foreach (XmlElement element in values.DocumentElement.ChildNodes)
            {
                if (element.GetAttribute("name") == name)
                {
                    return element.InnerText;
                }
            }

            return null;
        }

        /// <summary>
        /// Lays out an ICS installation under Program Files: ACQ-BSM installed, ACQ-TUV only in HTML, GAC versions 1.30.
        /// </summary>
        public void InstallIcs()
        {
            Gac("Talrelor.ACQUITY.Utilities", "1.20.0.0");
            Gac("Talrelor.ACQUITY.Utilities", "1.30.0.0");
            Gac("Talrelor.ACQUITY.CommonForms", "1.30.2.0");
            Gac("Talrelor.ACQUITY.BSM", "2.1.0.0");
            Gac("Talrelor.ACQUITY.TUV", "1.0.0.0");

            Write("Bin/AcquityComponents.xml",
                "<AcquityComponents><VersionString>1.0</VersionString>" +
                "<CommonForms><Forms><Module>Talrelor.ACQUITY.CommonForms</Module><Version>1.0.0.0</Version></Forms></CommonForms>" +
                "<System><Util><Module>Talrelor.ACQUITY.Utilities</Module><Version>1.0.0.0</Version></Util></System>" +
                "<InstrumentConfig><ACQ-BSM><Client><Module>Talrelor.ACQUITY.BSM</Module><Version>2.1.0.0</Version></Client></ACQ-BSM></InstrumentConfig>" +
                "</AcquityComponents>");
            Write("Bin/AutoLoader.xml", "<AutoLoader><Instruments /><Loaders /></AutoLoader>");
            Write("HTML/ACQ-BSM/ACQ-BSM.xml",
                "<ACQ-BSM><InstrumentConfig><ACQ-BSM><Client><Module>Talrelor.ACQUITY.BSM</Module><Version>2.1.0.0</Version></Client></ACQ-BSM></InstrumentConfig>" +
                "<Loader><Instruments><ACQ-BSM /></Instruments><Loaders><ACQ-BSMLoader /></Loaders></Loader></ACQ-BSM>");
            // The TUV module has only a manifest under HTML. Unlike BSM, it has no entry in the
            // components file or the AutoLoader file.
            Write("HTML/ACQ-TUV/ACQ-TUV.xml",
                "<ACQ-TUV><InstrumentConfig><ACQ-TUV><Client><Module>Talrelor.ACQUITY.TUV</Module><Version>1.0.0.0</Version></Client></ACQ-TUV></InstrumentConfig></ACQ-TUV>");
            Write("ICSChecksum.xml", "<Checksum />");
            Write("Bin/ACQUITYServer.exe", "not a managed program");
            Directory.CreateDirectory(Path.Combine(Ics, "Temp"));

            SetValue(InstrumentsKey, "HTMLDirectory", Path.Combine(Ics, "HTML"));
            SetValue(UninstallKey + BsmProductCode, "Publisher", "Talrelor Corporation");
            SetValue(UninstallKey + BsmProductCode, "Comments", "ACQ-BSM");
            SetValue(UninstallKey + BsmProductCode, "DisplayName", "ACQUITY BSM");
            SetValue(UninstallKey + BsmProductCode, "DisplayVersion", "1.30.5");
            // These are stored with type "int", while DisplayVersion is a string, and major 1 with
            // minor 20 differs from the "1.30.5" display version.
            SetValue(UninstallKey + BsmProductCode, "VersionMajor", 1);
            SetValue(UninstallKey + BsmProductCode, "VersionMinor", 20);
            SetValue(UninstallKey + BsmProductCode, "InstallLocation", Ics);
        }

        /// <summary>
        /// Runs the ICS Companion under Mono on this host.
        /// </summary>
        public int RunCompanion(params string[] args)
        {
            string output;
            // Output is captured but discarded. Only the exit code is returned.
            return Run("Talrelor.Deployment.SetupHelper.exe", args, out output);
        }

        /// <summary>
        /// Runs a custom action of Setup through the SetupHost example, as the installer calls it.
        /// </summary>
        public string RunSetup(string method, params string[] args)
        {
            string output;
            string[] arguments = new string[args.Length + 1];
            arguments[0] = method;
            for (int i = 0; i < args.Length; i++)
            {
                // Each argument is wrapped in double quotes so values with spaces, such as paths
                // under Program Files, stay as one argument. The method name is passed unquoted.
                arguments[i + 1] = "\"" + args[i] + "\"";
            }

            // A nonzero exit fails the test here, before any output is used.
            Assert.Equal(0, Run("SetupHost.exe", arguments, out output));
            return output.Trim();
        }

        private int Run(string program, string[] args, out string output)
        {
            // The program path is quoted, but the arguments are joined with single spaces as
            // given. Any quoting they need must already be in the strings, as RunSetup adds.
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) + "\" " + string.Join(" ", args));
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            foreach (KeyValuePair<string, string> variable in Environment)
            {
                // The host variables override the same names in the inherited environment and
                // leave all other names untouched.
                startInfo.EnvironmentVariables[variable.Key] = variable.Value;
            }

            using (Process process = Process.Start(startInfo))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public void Write(string relativePath, string content)
        {
            string path = Path.Combine(Ics, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        public XmlDocument Load(string path)
        {
            XmlDocument document = new XmlDocument();
            document.Load(path);
            return document;
        }

        public string Log(string name)
        {
            string path = Path.Combine(WinDir, name);
            // A missing log reads as an empty string, so tests can assert on its text without
            // checking that the file exists.
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        public static string RedirectOf(XmlDocument config, string assembly)
        {
            XmlNamespaceManager namespaces = new XmlNamespaceManager(config.NameTable);
            namespaces.AddNamespace("a", "urn:schemas-microsoft-com:asm.v1");
            // Binding redirects sit in the asm.v1 namespace, so the prefix is required for the
            // query to match. The assembly name is placed inside single quotes, and the newVersion
            // of the first match is returned.
            XmlNode redirect = config.SelectSingleNode(string.Format("//a:dependentAssembly[a:assemblyIdentity/@name='{0}']/a:bindingRedirect/@newVersion", assembly), namespaces);
            return redirect == null ? null : redirect.Value;
        }

        private string ValuesFile(string key, string hive)
        {
            // The key is lowercased and its backslashes turned into slashes, while the hive is
            // kept as given. For example, the uninstall key becomes
            // LocalMachine/software/microsoft/windows/currentversion/uninstall/ followed by the
            // lowercased product code, then /values.xml.
            return Path.Combine(Environment["MONO_REGISTRY_PATH"], hive, key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
        }
    }
}
