/*
 * Calls SetupHelper's utilities directly in the test process, against Registry.LocalMachine and a
 * single WindowsHost kept in a static field. CreateHost copies the host's environment variables
 * into the process once, so any paths the utilities build from the environment point into the
 * host. Because the host is shared, Dispose clears the vendor and Uninstall registry trees in both
 * views, plus SYSTEM, and deletes the installation folder after each test. Each test then builds
 * its own keys and files through Uninstall, SetValue, SetHtmlDirectory and Host.Write. Validate
 * captures the log output of one validation call.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Microsoft.Win32;
using Talrelor.Deployment.SetupHelper;
using Xunit;

namespace SetupTools.Tests
{
    /// <summary>
    /// The rules the Companion's and Setup's jobs rest on, run in this process on one stand-in host.
    /// </summary>
    public class SetupHelperRuleTests : IDisposable
    {
        /// <summary>
        /// Static, so one host and its environment variables serve every test in the class. It is
        /// initialized once for the class, not per test.
        /// </summary>
        private static readonly WindowsHost Host = CreateHost();

        public void Dispose()
        {
            // Passing false for throwOnMissingSubKey lets cleanup skip keys a test never created.
            // Both the native and Wow6432Node paths are cleared because the tests write under
            // both.
            foreach (string key in new[] { @"SOFTWARE\Wow6432Node\Talrelor", @"SOFTWARE\Talrelor", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall", @"SYSTEM" })
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }

            // Only the installation folder is removed. The shared host stays in place for the next
            // test.
            if (Directory.Exists(Host.Ics))
            {
                Directory.Delete(Host.Ics, true);
            }
        }

        [Fact]
        public void InstalledProductsAreTalrelorEntriesWithCommentsAndTheOthersAreOem()
        {
            // Four uninstall entries exercise the classification rules: the vendor publisher
            // written two ways, entries in both registry views, one entry without Comments, and
            // one from another publisher. Only vendor entries that have Comments count as
            // products, keyed by DisplayName with Comments as the value. So {C} is left out, and
            // {D} shows up only among the OEM products.
            Uninstall(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{A}", "Talrelor Corporation", "ACQ-BSM", "ACQUITY BSM");
            Uninstall(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{B}", "TALRELOR", "ACQ-TUV", "ACQUITY TUV");
            Uninstall(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{C}", "Talrelor Corporation", null, "Empower Tools");
            Uninstall(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{D}", "Agilent", "AGI-LC", "Agilent LC");

            var products = Utilities.GetInstalledProducts();
            Assert.Equal(2, products.Count);
            Assert.Equal("ACQ-BSM", products["ACQUITY BSM"]);
            Assert.Equal("ACQ-TUV", products["ACQUITY TUV"]);
            Assert.Equal("AGI-LC", Utilities.GetInstalledOEMProducts()["Agilent LC"]);
            // {B} is found even though it lives under the Wow6432Node uninstall tree. {E} has no
            // entry at all.
            Assert.True(Utilities.IsICSInstalled("{B}"));
            Assert.False(Utilities.IsICSInstalled("{E}"));
        }

        [Fact]
        public void IcsInstallDirFallsBackToProgramFilesWhenNoIcsIsInstalled()
        {
            // Without HTMLDirectory, ICSInstalledDir is empty and ICSInstallDir falls back to a
            // folder under Program Files. Once HTMLDirectory points at Ics/HTML, ICSInstallDir
            // resolves to Ics, the parent of that folder.
            string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Talrelor Instruments");
            Assert.Equal(string.Empty, Utilities.ICSInstalledDir);
            Assert.Equal(fallback, Utilities.ICSInstallDir);

            SetHtmlDirectory();
            Assert.Equal(Host.Ics, Utilities.ICSInstallDir);
        }

        [Fact]
        public void FirewallEntriesThatAreAddedValidateAndRemovedOnesAreReported()
        {
            SetHtmlDirectory();
            // An empty file is enough to give the firewall configuration a server executable under
            // Bin.
            Host.Write("Bin/ACQUITYServer.exe", string.Empty);
            string server = Path.Combine(Host.Ics, "Bin/ACQUITYServer.exe");

            // Passing true adds the entry, so validation reports nothing for the path. Passing
            // false removes it, so validation logs the not-added message.
            Utilities.ConfigWindowsFirewall(true);
            Assert.DoesNotContain(server, Validate(Utilities.ValidateWindowsFirewall));

            Utilities.ConfigWindowsFirewall(false);
            Assert.Contains(server + ": Talrelor Interable Console Host Service is not added", Validate(Utilities.ValidateWindowsFirewall));
        }

        [Fact]
        public void ChecksumShellLinesAreAddedOnceRemovedAndPrunedWhenTheirFileIsGone()
        {
            string empower = Path.Combine(Host.Ics, "Empower");
            Directory.CreateDirectory(Path.Combine(empower, "Bin"));
            string shell = Path.Combine(empower, "ChecksumShell.bat");
            // The shell starts with one line for a checksum file that does not exist. In the
            // folder, a.cks exists and b.cks never does.
            File.WriteAllText(shell, "\"/x\" \"/x/gone.cks\"\n");
            SetValue(@"SOFTWARE\Talrelor\Empower", "BinDir", Path.Combine(empower, "Bin"));
            File.WriteAllText(Path.Combine(empower, "a.cks"), string.Empty);

            // Adding a.cks through both overloads leaves a single line for it. b.cks gets a line
            // even though its file is missing. The existing /x line survives, so none of these add
            // calls prunes.
            Utilities.UpdateChecksumShellEx(empower, "a.cks", true);
            Utilities.UpdateChecksumShell(empower, "a.cks", true);
            Utilities.UpdateChecksumShellEx(empower, "b.cks", true);
            Assert.Equal(new[] { "\"/x\" \"/x/gone.cks\"", Line(empower, "a.cks"), Line(empower, "b.cks") }, File.ReadAllLines(shell));

            // The Ex call with false removes b.cks's line. The parameterless call then drops the
            // line whose file, /x/gone.cks, is missing, leaving only a.cks.
            Utilities.UpdateChecksumShellEx(empower, "b.cks", false);
            Utilities.UpdateChecksumShell();
            Assert.Equal(new[] { Line(empower, "a.cks") }, File.ReadAllLines(shell));
        }

        [Fact]
        public void AProgramThatCannotStartGivesMinusOne()
        {
            // A program that cannot be started gives -1 instead of an exception. A started program
            // passes back its own exit code, here 3 from bash, with 10000 as the wait argument.
            Assert.Equal(-1, ProcessUtil.CreateProcessAndWait(Path.Combine(Host.Root, "no-such-program"), string.Empty));
            Assert.Equal(3, ProcessUtil.CreateProcessAndWait("bash", "-c \"exit 3\"", Host.Root, 10000));
        }

        [Fact]
        public void AssemblyPlatformIsReadFromThePeKind()
        {
            // The helper's own executable must read as AnyCpu. A second assembly is saved with
            // ILOnly plus Required32Bit for I386, so ReadFile has to report X86 from those PE
            // flags.
            Assert.Equal(AssemblyMetaData.TargetPlatform.AnyCpu, AssemblyMetaData.ReadFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Talrelor.Deployment.SetupHelper.exe")).Platform);

            AssemblyBuilder builder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("X86Only"), AssemblyBuilderAccess.Save, Host.Root);
            builder.DefineDynamicModule("X86Only", "X86Only.dll");
            builder.Save("X86Only.dll", PortableExecutableKinds.ILOnly | PortableExecutableKinds.Required32Bit, ImageFileMachine.I386);
            Assert.Equal(AssemblyMetaData.TargetPlatform.X86, AssemblyMetaData.ReadFile(Path.Combine(Host.Root, "X86Only.dll")).Platform);
        }

        /// <summary>
        /// Round-trips a header in both layouts: padded output is FLASHHEADER_MAX_SIZE bytes long,
        /// and unpadded output is FLASHHEADER_MIN_SIZE plus 14.
        /// </summary>
        [Theory]
        [InlineData(true, FlashHeader.FLASHHEADER_MAX_SIZE)]
        [InlineData(false, FlashHeader.FLASHHEADER_MIN_SIZE + 14)]
        public void FlashHeaderReadsBackWhatItWrites(bool padded, int size)
        {
            FlashHeader header = new FlashHeader();
            header.IMGcheckField = 1;
            header.FILEcheckField = 2;
            header.ProdName = "BSM";
            header.Version = "1.30";
            header.SerialNumber = "S123";
            header.productID = 0x0201;
            header.prodIDExt = 7;
            header.LoadAddress = 0x100;
            header.EndAddress = 0x200;
            header.EntryAddress = 0x104;
            header.ItisApplication = true;

            // GetBytes followed by Load must reproduce the header, compared both through ToString
            // and through Equals.
            byte[] bytes = header.GetBytes(padded);
            FlashHeader read = new FlashHeader();
            read.Load(bytes);

            Assert.Equal(size, bytes.Length);
            Assert.Equal(header.ToString(), read.ToString());
            Assert.True(header.Equals(read));
            // PersonalityID is never assigned above, yet it reads back as 2.
            Assert.Equal(2, read.PersonalityID);
            // A buffer one byte shorter than FLASHHEADER_MIN_SIZE must throw exactly
            // System.Exception, because Assert.Throws does not accept subtypes.
            Assert.Throws<Exception>(() => read.Load(new byte[FlashHeader.FLASHHEADER_MIN_SIZE - 1]));
        }

        [Fact]
        public void ModulesConfigInsertsEachInstalledProductIntoComponentsAndAutoLoaderAndALoaderRemoveTakesItOut()
        {
            SetHtmlDirectory();
            Uninstall(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{A}", "Talrelor Corporation", "ACQ-BSM", "ACQUITY BSM");
            // The product's HTML folder holds its own fragment and one for ACQ-BOTTLES, which has
            // no uninstall entry of its own.
            Host.Write("Bin/AcquityComponents.xml", "<AcquityComponents><InstrumentConfig /></AcquityComponents>");
            Host.Write("Bin/AutoLoader.xml", "<AutoLoader><Instruments /><Loaders /></AutoLoader>");
            Host.Write("HTML/ACQ-BSM/ACQ-BSM.xml",
                "<ACQ-BSM><InstrumentConfig><ACQ-BSM><Client /></ACQ-BSM></InstrumentConfig>" +
                "<Loader><Instruments><ACQ-BSM /></Instruments><Loaders><ACQ-BSMLoader /></Loaders></Loader></ACQ-BSM>");
            Host.Write("HTML/ACQ-BSM/ACQ-BOTTLES.xml", "<ACQ-BOTTLES><InstrumentConfig><ACQ-BOTTLES /></InstrumentConfig></ACQ-BOTTLES>");

            // The call runs twice so the test can show that a second pass does not duplicate
            // anything: the loader node still appears once. ACQ-BOTTLES is merged as well, because
            // its fragment sits in the installed product's folder.
            FileUtil.AddRemoveModulesConfig(new Hashtable(), false);
            FileUtil.AddRemoveModulesConfig(new Hashtable(), false);

            var components = Host.Load(Path.Combine(Host.Ics, "Bin/AcquityComponents.xml"));
            Assert.NotNull(components.SelectSingleNode("/AcquityComponents/InstrumentConfig/ACQ-BSM"));
            Assert.NotNull(components.SelectSingleNode("/AcquityComponents/InstrumentConfig/ACQ-BOTTLES"));
            var autoLoader = Host.Load(Path.Combine(Host.Ics, "Bin/AutoLoader.xml"));
            Assert.NotNull(autoLoader.SelectSingleNode("/AutoLoader/Instruments/ACQ-BSM"));
            Assert.Equal(1, autoLoader.SelectNodes("/AutoLoader/Loaders/ACQ-BSMLoader").Count);

            // The -r prefix on the fragment path asks EditModule to remove, and DoLoader makes
            // AutoLoader.xml the target. Result 0, together with the missing Instruments and
            // Loaders nodes, shows that both sections were taken out.
            ModuleHandler handler = new ModuleHandler();
            handler.SetFile(Host.Ics, "Bin/AutoLoader.xml");
            handler.DoLoader = true;
            Assert.Equal(0, handler.EditModule("-rACQ-BSM/ACQ-BSM.xml", string.Empty));
            autoLoader = Host.Load(Path.Combine(Host.Ics, "Bin/AutoLoader.xml"));
            Assert.Null(autoLoader.SelectSingleNode("/AutoLoader/Instruments/ACQ-BSM"));
            Assert.Null(autoLoader.SelectSingleNode("/AutoLoader/Loaders/ACQ-BSMLoader"));
        }

        /// <summary>
        /// Copies each of the host's environment variables into this process, because the utilities
        /// run here rather than in a child process.
        /// </summary>
        private static WindowsHost CreateHost()
        {
            WindowsHost host = new WindowsHost();
            foreach (var variable in host.Environment)
            {
                Environment.SetEnvironmentVariable(variable.Key, variable.Value);
            }

            return host;
        }

        private static string Line(string folder, string cks)
        {
            // Builds a shell line as the utilities write it: the quoted folder, a space, then the
            // quoted full path. For folder /e and a.cks the result is "/e" "/e/a.cks".
            return string.Format("\"{0}\" \"{1}\"", folder, Path.Combine(folder, cks));
        }

        /// <summary>
        /// The log is deleted first, so the returned text holds only this call's output. It is read
        /// only after CloseLogFile.
        /// </summary>
        private static string Validate(Action validate)
        {
            string log = Path.Combine(Host.WinDir, "TalrelorICS.log");
            File.Delete(log);
            Logger.OpenLogFile();
            validate();
            Logger.CloseLogFile();
            return File.ReadAllText(log);
        }

        private static void SetHtmlDirectory()
        {
            // HTMLDirectory under the Wow6432Node path is how the utilities locate the
            // installation, whose folder is the parent of HTML.
            SetValue(@"SOFTWARE\Wow6432Node\Talrelor\Instruments", "HTMLDirectory", Path.Combine(Host.Ics, "HTML"));
        }

        /// <summary>
        /// Comments is skipped when null, so such an entry lacks the value entirely, which is what
        /// separates it from a product entry.
        /// </summary>
        private static void Uninstall(string key, string publisher, string comments, string displayName)
        {
            SetValue(key, "Publisher", publisher);
            SetValue(key, "DisplayName", displayName);
            if (comments != null)
            {
                SetValue(key, "Comments", comments);
            }
        }

        private static void SetValue(string key, string name, string value)
        {
            // CreateSubKey opens the key or creates it, and the using block closes it after the
            // single write.
            using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(key))
            {
                registryKey.SetValue(name, value);
            }
        }
    }
}
