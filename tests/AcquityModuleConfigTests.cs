/*
 * Tests AcquityModuleConfig by calling its entry point through reflection with command-line
 * switches, the way an installer would run it, against a temporary folder tree the constructor
 * writes fresh for each test. Each test runs one or more switch sets, then reloads the changed XML
 * from disk and checks nodes by XPath, along with the exit code Main returns. Dispose deletes the
 * tree afterwards. The version rule behind the policy test is also checked directly on a
 * ModuleHandler instance.
 */
using System;
using System.IO;
using System.Xml;
using AcquityModuleConfig;
using Xunit;

namespace SetupTools.Tests
{
    /// <summary>
    /// Runs AcquityModuleConfig's jobs through its Main, on a root folder each test writes.
    /// </summary>
    public class AcquityModuleConfigTests : IDisposable
    {
        /// <summary>
        /// Holds one section per target: InstrumentConfig for AcquityComponents.xml, a Synapt
        /// section that the -mSynapt test picks, CustomForms for -tc, and Loader for -tl. Its BSM
        /// instrument has type "new" while the setup AutoLoader.xml has type "old", so a test can
        /// tell a replaced node from a duplicated one.
        /// </summary>
        private const string Fragment =
            "<BSM><VersionString>1.10</VersionString>" +
            "<InstrumentConfig><BSM><Client><Module>Talrelor.ACQUITY.BSM</Module></Client></BSM></InstrumentConfig>" +
            "<Synapt><InstrumentConfig><Synapt><Client><Module>Talrelor.ACQUITY.Synapt</Module></Client></Synapt></InstrumentConfig></Synapt>" +
            "<CustomForms><Form>BSMForm</Form></CustomForms>" +
            "<Loader><Instruments><BSM type=\"new\" /></Instruments><Loaders><BSMLoader /></Loaders></Loader></BSM>";

        /// <summary>
        /// A new GUID per instance keeps each test's files apart, since xUnit creates a new class
        /// instance for every test.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "amc-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The tests pass -i and -r paths such as ACQ-BSM/ACQ-BSM.xml relative to the HTML folder
        /// made here, and pass root itself with -t.
        /// </summary>
        public AcquityModuleConfigTests()
        {
            Directory.CreateDirectory(Path.Combine(root, "Bin"));
            Directory.CreateDirectory(Path.Combine(root, "HTML/ACQ-BSM"));
            File.WriteAllText(Path.Combine(root, "Bin/AcquityComponents.xml"),
                "<AcquityComponents><VersionString>1.0</VersionString><InstrumentConfig /><CustomForms><Form>Old</Form></CustomForms></AcquityComponents>");
            File.WriteAllText(Path.Combine(root, "Bin/AutoLoader.xml"),
                "<AutoLoader><Instruments><BSM type=\"old\" /></Instruments><Loaders /></AutoLoader>");
            File.WriteAllText(Path.Combine(root, "HTML/ACQ-BSM/ACQ-BSM.xml"), Fragment);
        }

        /// <summary>
        /// Deletes recursively, so files the tool creates under root, such as machine.config, go
        /// too.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// EntryPoint is the tool's Main; the args array is wrapped so that it arrives as the
        /// single string[] parameter. The cast needs Main to return int, and an exception from Main
        /// reaches the test wrapped in TargetInvocationException.
        /// </summary>
        private static int Run(params string[] args)
        {
            return (int)typeof(ModuleHandler).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        /// <summary>
        /// Loads from disk each time, so assertions see exactly what the last Run wrote.
        /// </summary>
        private XmlDocument Load(string relativePath)
        {
            XmlDocument document = new XmlDocument();
            document.Load(Path.Combine(root, relativePath));
            return document;
        }

        [Fact]
        public void InsertAddsTheInstrumentConfigEntryAndTheNamedTypeWithM()
        {
            // Insert is expected to return 1, the same code -q gives once an instrument entry
            // exists.
            Assert.Equal(1, Run("-iACQ-BSM/ACQ-BSM.xml", "-t" + root));
            Assert.Equal("Talrelor.ACQUITY.BSM", Load("Bin/AcquityComponents.xml").SelectSingleNode("//InstrumentConfig/BSM/Client/Module").InnerText);

            // -mSynapt selects the fragment's Synapt section instead of the default BSM one.
            Assert.Equal(1, Run("-mSynapt", "-iACQ-BSM/ACQ-BSM.xml", "-t" + root));
            Assert.Equal("Talrelor.ACQUITY.Synapt", Load("Bin/AcquityComponents.xml").SelectSingleNode("//InstrumentConfig/Synapt/Client/Module").InnerText);
        }

        [Fact]
        public void RemoveTakesTheEntryOutAndAMissingEntryIsLeftAlone()
        {
            Run("-iACQ-BSM/ACQ-BSM.xml", "-t" + root);

            Assert.Equal(0, Run("-rACQ-BSM/ACQ-BSM.xml", "-t" + root));
            Assert.Null(Load("Bin/AcquityComponents.xml").SelectSingleNode("//InstrumentConfig/BSM"));

            // Removing an entry that is already gone must still return 0 and leave the file
            // unchanged.
            Assert.Equal(0, Run("-rACQ-BSM/ACQ-BSM.xml", "-t" + root));
            Assert.Null(Load("Bin/AcquityComponents.xml").SelectSingleNode("//InstrumentConfig/BSM"));
        }

        [Fact]
        public void InsertWithTlReplacesTheAutoLoaderInstrumentAndAddsItsLoaderAndRemoveTakesBothOut()
        {
            Assert.Equal(0, Run("-iACQ-BSM/ACQ-BSM.xml", "-tl" + root));
            // The second identical insert checks that an existing entry is replaced, not added
            // again.
            Assert.Equal(0, Run("-iACQ-BSM/ACQ-BSM.xml", "-tl" + root));

            XmlDocument loader = Load("Bin/AutoLoader.xml");
            // "new" proves the fragment's node replaced the "old" one from the setup file, and the
            // counts below prove nothing was duplicated.
            Assert.Equal("new", loader.SelectSingleNode("/AutoLoader/Instruments/BSM/@type").Value);
            Assert.Equal(1, loader.SelectNodes("/AutoLoader/Instruments/BSM").Count);
            Assert.Equal(1, loader.SelectNodes("/AutoLoader/Loaders/BSMLoader").Count);

            Assert.Equal(0, Run("-rACQ-BSM/ACQ-BSM.xml", "-tl" + root));
            loader = Load("Bin/AutoLoader.xml");
            Assert.Null(loader.SelectSingleNode("/AutoLoader/Instruments/BSM"));
            Assert.Null(loader.SelectSingleNode("/AutoLoader/Loaders/BSMLoader"));
        }

        [Fact]
        public void InsertAndRemoveWithTcReplaceAndDropTheCustomFormsSection()
        {
            // Insert gets -tc with the file's full path and remove gets it with the root folder,
            // so both forms are expected to work.
            Run("-iACQ-BSM/ACQ-BSM.xml", "-tc" + Path.Combine(root, "Bin/AcquityComponents.xml"));
            Assert.Equal("BSMForm", Load("Bin/AcquityComponents.xml").SelectSingleNode("/AcquityComponents/CustomForms/Form").InnerText);

            Run("-rACQ-BSM/ACQ-BSM.xml", "-tc" + root);
            // The whole CustomForms section is expected to go, not just the BSM form.
            Assert.Null(Load("Bin/AcquityComponents.xml").SelectSingleNode("/AcquityComponents/CustomForms"));
        }

        [Fact]
        public void VersionSwitchesSetAndRemoveTheCoreAndTheFragmentVersionString()
        {
            // The quotes around 2.5 are expected to be stripped from the stored value.
            Run("-vi\"2.5\"", "-t" + root);
            Assert.Equal("2.5", Load("Bin/AcquityComponents.xml").SelectSingleNode("/AcquityComponents/VersionString").InnerText);

            Run("-vr", "-t" + root);
            Assert.Null(Load("Bin/AcquityComponents.xml").SelectSingleNode("/AcquityComponents/VersionString"));

            // With -f, the version goes into the fragment's own VersionString (1.10 becomes 1.30a)
            // and AcquityComponents.xml is left without one.
            Run("-fACQ-BSM/ACQ-BSM.xml", "-vi1.30a", "-t" + root);
            Assert.Equal("1.30a", Load("HTML/ACQ-BSM/ACQ-BSM.xml").SelectSingleNode("/BSM/VersionString").InnerText);
            Assert.Null(Load("Bin/AcquityComponents.xml").SelectSingleNode("/AcquityComponents/VersionString"));
        }

        [Fact]
        public void PolicyInsertKeepsTheNewerRedirectAndRemoveTakesEveryListedAssemblyOut()
        {
            string machineConfig = Path.Combine(root, "machine.config");
            File.WriteAllText(machineConfig,
                "<configuration><runtime><assemblyBinding xmlns=\"urn:schemas-microsoft-com:asm.v1\">" +
                Redirect("Talrelor.ACQUITY.Utilities", "1.20.0.0") + Redirect("Talrelor.ACQUITY.LogWriter", "2.0.0.0") +
                "</assemblyBinding></runtime></configuration>");
            string policy = Path.Combine(root, "policy.xml");
            File.WriteAllText(policy,
                "<runtime><assemblyBinding xmlns=\"urn:schemas-microsoft-com:asm.v1\">" +
                Redirect("Talrelor.ACQUITY.Utilities", "1.30.0.0") + Redirect("Talrelor.ACQUITY.LogWriter", "1.90.0.0") +
                Redirect("Talrelor.ACQUITY.Samples", "1.0.0.0") +
                "</assemblyBinding></runtime>");

            // Per assembly: Utilities 1.30 in the policy beats 1.20 in the file and is taken,
            // LogWriter 1.90 loses to 2.0 and the file keeps 2.0, and Samples, absent from the
            // file, is added.
            Assert.Equal(0, Run("-pi" + policy, "-n" + machineConfig));
            Assert.Equal("1.30.0.0", NewVersion(machineConfig, "Talrelor.ACQUITY.Utilities"));
            Assert.Equal("2.0.0.0", NewVersion(machineConfig, "Talrelor.ACQUITY.LogWriter"));
            Assert.Equal("1.0.0.0", NewVersion(machineConfig, "Talrelor.ACQUITY.Samples"));

            Assert.Equal(0, Run("-pr" + policy, "-n" + machineConfig));
            // Every assembly the policy lists is removed, including LogWriter, whose redirect
            // still held the file's own 2.0.
            Assert.DoesNotContain("Talrelor", File.ReadAllText(machineConfig));
        }

        [Fact]
        public void PolicyWithAMissingFragmentFails()
        {
            string machineConfig = Path.Combine(root, "machine.config");
            File.WriteAllText(machineConfig, "<configuration><runtime /></configuration>");

            // A missing policy fragment gives -1, like a missing -i fragment.
            Assert.Equal(-1, Run("-pi" + Path.Combine(root, "none.xml"), "-n" + machineConfig));
        }

        [Fact]
        public void GenericFragmentUpdateAddsAndRemovesAnAutoLoaderFragmentAndSkipsAMissingOne()
        {
            string fragment = Path.Combine(root, "filtered.xml");
            File.WriteAllText(fragment, "<AutoLoader><FilteredTypes><Type>X</Type></FilteredTypes></AutoLoader>");
            string autoLoader = Path.Combine(root, "Bin/AutoLoader.xml");

            // The generic switches name the target document with -XMLDoc, add a fragment with
            // -AddXMLFragment plus -ForAutoLoader, and remove a section by its element name with
            // -RemoveXMLFragment.
            Assert.Equal(0, Run("-XMLDoc:" + autoLoader, "-AddXMLFragment:" + fragment, "-ForAutoLoader"));
            Assert.Equal("X", Load("Bin/AutoLoader.xml").SelectSingleNode("/AutoLoader/FilteredTypes/Type").InnerText);

            Assert.Equal(0, Run("-XMLDoc:" + autoLoader, "-RemoveXMLFragment:FilteredTypes"));
            Assert.Null(Load("Bin/AutoLoader.xml").SelectSingleNode("/AutoLoader/FilteredTypes"));

            // Unlike -i and -pi, a missing fragment file here still returns 0 and leaves the
            // document as it was.
            Assert.Equal(0, Run("-XMLDoc:" + autoLoader, "-AddXMLFragment:" + Path.Combine(root, "none.xml"), "-ForAutoLoader"));
            Assert.Null(Load("Bin/AutoLoader.xml").SelectSingleNode("/AutoLoader/FilteredTypes"));
        }

        [Fact]
        public void ExitCodeShowsUsageOrWhetherInstrumentsArePresent()
        {
            // No arguments gives 1, and -q gives 0 while InstrumentConfig is empty, then 1 once an
            // entry has been inserted.
            Assert.Equal(1, Run());
            Assert.Equal(0, Run("-q", "-t" + root));

            Run("-iACQ-BSM/ACQ-BSM.xml", "-t" + root);
            Assert.Equal(1, Run("-q", "-t" + root));
        }

        [Fact]
        public void AMissingFragmentFileFails()
        {
            Assert.Equal(-1, Run("-iACQ-XXX/ACQ-XXX.xml", "-t" + root));
            // A path that differs only in letter case from the existing ACQ-BSM fragment must fail
            // too.
            Assert.Equal(-1, Run("-iACQ-bsm/acq-bsm.xml", "-t" + root));
        }

        [Theory]
        [InlineData("2.0.0.0", "1.90.0.0", true)]
        [InlineData("1.30.0.0", "1.20.5.0", true)]
        [InlineData("1.20.9.9", "1.20.0.0", false)]
        [InlineData("1.90.0.0", "2.0.0.0", false)]
        public void ReplaceWithFragmentComparesMajorThenMinor(string fragment, string file, bool replace)
        {
            Assert.Equal(replace, new ModuleHandler().ReplaceWithFragment(fragment, file));
        }

        private static string Redirect(string name, string version)
        {
            return string.Format(
                "<dependentAssembly><assemblyIdentity name=\"{0}\" publicKeyToken=\"6c13fd0b3604de03\" /><bindingRedirect oldVersion=\"1.0.0.0-{1}\" newVersion=\"{1}\" /></dependentAssembly>",
                name, version);
        }

        private static string NewVersion(string machineConfig, string name)
        {
            XmlDocument document = new XmlDocument();
            document.Load(machineConfig);
            XmlNamespaceManager namespaces = new XmlNamespaceManager(document.NameTable);
            namespaces.AddNamespace("a", "urn:schemas-microsoft-com:asm.v1");
            // The binding elements are in the asm.v1 namespace, so the XPath needs the mapped
            // prefix; without it nothing matches. When a name has no redirect, .Value throws and
            // the test fails instead of comparing null.
            return document.SelectSingleNode(string.Format("//a:dependentAssembly[a:assemblyIdentity/@name='{0}']/a:bindingRedirect/@newVersion", name), namespaces).Value;
        }
    }
}
