/*
 * Exercises Setup's custom actions end to end: each test passes an action name and string
 * arguments to RunSetup, then checks the returned string or what was left on disk and in the
 * registry. Each test gets a fresh WindowsHost with an installation from InstallIcs, disposed
 * afterwards, so actions can freely change files, machine config and registry. Ics resolves paths
 * inside the installation folder. Several tests depend on call order: OpenChecksum before
 * ReCreateChecksum with CloseChecksum last, adding checksum entries before removing them, and
 * deploying firmware before removing it. Firmware writes padded flash headers as the firmware
 * images used for deployment.
 */
using System;
using System.IO;
using System.Xml;
using Talrelor.Deployment.SetupHelper;
using Xunit;

namespace SetupTools.Tests
{
    /// <summary>
    /// Setup's custom actions, called by name through SetupHost as the installer calls them, on a stand-in host.
    /// </summary>
    public class SetupTests : IDisposable
    {
        private readonly WindowsHost host = new WindowsHost();

        public SetupTests()
        {
            host.InstallIcs();
        }

        public void Dispose()
        {
            host.Dispose();
        }

        private string Ics(string relativePath)
        {
            // Joins a relative path onto the installation folder, for example Bin/AutoLoader.xml.
            return Path.Combine(host.Ics, relativePath);
        }

        [Fact]
        public void GacVersionsAreTheLatestInstalled()
        {
            // 1.30 is written between 1.20 and 1.9, which compares higher only as text.
            host.Gac("Talrelor.ACQUITY.Utilities", "1.9.0.0");

            Assert.Equal("1.30.0.0", host.RunSetup("GetLatestUtilityVersion"));
            Assert.Equal("1.30.2.0", host.RunSetup("GetLatestVersionEx", "Talrelor.ACQUITY.CommonForms.dll"));
        }

        [Fact]
        public void ComponentVersionsAndRuntimePolicyFollowTheGac()
        {
            // The action returns the text True and rewrites the version elements of the given
            // components file, so CommonForms now reads 1.30.2.0.
            Assert.Equal("True", host.RunSetup("UpdateComponentVersionEx", Ics("Bin/AcquityComponents.xml")));
            Assert.Equal("1.30.2.0", host.Load(Ics("Bin/AcquityComponents.xml")).SelectSingleNode("//CommonForms/Forms/Version").InnerText);

            // Adding an assembly to the GAC is enough for UpdateICSRunTimePolicy to write a
            // redirect for it. AutoMethodTransition, which nothing added, gets no redirect from
            // this call.
            host.Gac("AxInterop.InstrumentEditorControlEDITMGRLib", "1.0.0.0");
            Assert.Equal("True", host.RunSetup("UpdateICSRunTimePolicy"));
            Assert.Equal("1.30.0.0", WindowsHost.RedirectOf(host.Load(host.MachineConfig), "Talrelor.ACQUITY.Utilities"));
            Assert.Equal("1.0.0.0", WindowsHost.RedirectOf(host.Load(host.MachineConfig), "AxInterop.InstrumentEditorControlEDITMGRLib"));
            Assert.Null(WindowsHost.RedirectOf(host.Load(host.MachineConfig), "Talrelor.ACQUITY.AutoMethodTransition"));

            host.RunSetup("UpdateICSRunTimePolicyEx");
            Assert.Equal("0.0.0.0", WindowsHost.RedirectOf(host.Load(host.MachineConfig), "Talrelor.ACQUITY.AutoMethodTransition"));
        }

        [Fact]
        public void ChecksumFilesAreMadeByTheExtractedMaker()
        {
            host.Write("Bin/a.dll", "a");
            host.Write("Bin/b.txt", "b");
            // The checksum maker is extracted into the host's TEMP folder by OpenChecksum and
            // deleted by CloseChecksum. The actions in between depend on it being present.
            string maker = Path.Combine(host.Environment["TEMP"], "skckm2.exe");

            host.RunSetup("OpenChecksum");
            Assert.True(File.Exists(maker));
            // The masks are separated by spaces. In Bin only a.dll and ACQUITYServer.exe match,
            // and b.txt does not, so there are two lines, each beginning with the file name and a
            // space, with a.dll first.
            host.RunSetup("ReCreateChecksum", Ics("Bin/test.cks"), "*.dll *.exe");
            string[] lines = File.ReadAllLines(Ics("Bin/test.cks"));
            Assert.Equal(2, lines.Length);
            Assert.StartsWith("a.dll ", lines[0]);
            Assert.StartsWith("ACQUITYServer.exe ", lines[1]);

            // Passing true is expected to write dir.cks at the installation root and console.cks
            // under Bin.
            host.RunSetup("CreateCommonChecksum", "true");
            Assert.True(File.Exists(Ics("dir.cks")));
            Assert.True(File.Exists(Ics("Bin/console.cks")));

            host.RunSetup("CloseChecksum");
            Assert.False(File.Exists(maker));
        }

        [Fact]
        public void ChecksumEntriesAreAddedAndRemovedInTheChecksumXml()
        {
            // AddChecksumEntry takes section, type, folder relative to the installation, file name
            // and a flag, and stores the full folder in the dir attribute. The Ex form packs
            // section, type, folder and file into one string separated by #.
            host.RunSetup("AddChecksumEntry", "Common", "Infra", "Bin", "x.cks", "true");
            host.RunSetup("AddChecksumEntryEx", "Instrument#ACQ-X#HTML/ACQ-X#y.cks");
            XmlDocument checksum = host.Load(Ics("ICSChecksum.xml"));
            Assert.Equal(Ics("Bin"), checksum.SelectSingleNode("/Checksum/Common[@type='Infra']/cks[.='x.cks']/@dir").Value);
            Assert.NotNull(checksum.SelectSingleNode("/Checksum/Instrument[@type='ACQ-X']/cks[.='y.cks']"));

            // With true, the Ex call removes the entry, and no ACQ-X Instrument element is left.
            // RemoveChecksumEntry by section and type leaves no Common element at all.
            host.RunSetup("AddRemoveChecksumEntryEx", "Instrument#ACQ-X#HTML/ACQ-X#y.cks", "true");
            host.RunSetup("RemoveChecksumEntry", "Common", "Infra");
            checksum = host.Load(Ics("ICSChecksum.xml"));
            Assert.Null(checksum.SelectSingleNode("/Checksum/Instrument[@type='ACQ-X']"));
            Assert.Null(checksum.SelectSingleNode("/Checksum/Common"));

            // Without arguments, the entries are rebuilt from what is installed, so the product's
            // instrument file and the common dir.cks come back.
            host.RunSetup("AddRemoveChecksumEntry");
            checksum = host.Load(Ics("ICSChecksum.xml"));
            Assert.NotNull(checksum.SelectSingleNode("/Checksum/Instrument[@type='ACQ-BSM']/cks[.='acq-bsm.cks']"));
            Assert.NotNull(checksum.SelectSingleNode("/Checksum/Common[@type='Infra']/cks[.='dir.cks']"));
        }

        [Fact]
        public void CorFlagsMarksTheAnyCpuAssembliesOfBin32Bit()
        {
            // Bin receives one assembly, and the flag tool is copied into
            // Utilities/TalrelorCorFlags, where the action runs it. Afterwards the assembly must
            // read as X86.
            WindowsHost.WriteAssembly(Ics("Bin/Lib.dll"), "1.0.0.0");
            Directory.CreateDirectory(Ics("Utilities/TalrelorCorFlags"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TalrelorCorFlags.exe"), Ics("Utilities/TalrelorCorFlags/TalrelorCorFlags.exe"));

            host.RunSetup("RunTalrelorCorFlags");

            Assert.Equal(AssemblyMetaData.TargetPlatform.X86, AssemblyMetaData.ReadFile(Ics("Bin/Lib.dll")).Platform);
        }

        [Fact]
        public void OracleResponseFileIsFilledAndRemovalMovesTheClientAside()
        {
            string responseFile = Path.Combine(host.Root, "client.rsp");
            // The three %...% placeholders are replaced by name, not by position. /stage, /oracle
            // and OraClient are passed in that order but come out as home, home name, then stage.
            File.WriteAllText(responseFile, "%ORACLE_HOME% %ORACLE_HOME_NAME% %STAGE_LOCATION%");
            host.RunSetup("ConfigureOracleResponseFile", responseFile, "/stage", "/oracle", "OraClient");
            Assert.Equal("/oracle OraClient /stage", File.ReadAllText(responseFile));

            string oracleHome = Path.Combine(host.Root, "oracle");
            Directory.CreateDirectory(Path.Combine(oracleHome, "Bin"));
            File.WriteAllText(Path.Combine(oracleHome, "Bin/oci.dll"), "oci");
            // Removal is expected to move oci.dll out of Bin into TMP under the name oci.dld
            // rather than delete it outright.
            host.RunSetup("InstallOracle", oracleHome, responseFile);
            host.RunSetup("RemoveOracle", oracleHome);
            Assert.False(File.Exists(Path.Combine(oracleHome, "Bin/oci.dll")));
            Assert.True(File.Exists(Path.Combine(host.Environment["TMP"], "oci.dld")));
        }

        [Fact]
        public void InstallationQueriesAnswerFromTheRegistryAndFiles()
        {
            // Queries answer with the text 1 or 0. A product code without an uninstall entry
            // answers 0.
            Assert.Equal("1", host.RunSetup("IsAnyICSFound"));
            Assert.Equal("1", host.RunSetup("IsICSInstalled", WindowsHost.BsmProductCode));
            Assert.Equal("0", host.RunSetup("IsICSInstalled", "{00000000-0000-0000-0000-000000000000}"));
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), host.RunSetup("GetStartMenuPrograms"));

            // The action reads back the version written into the console executable.
            WindowsHost.WriteAssembly(Ics("Bin/AcquityConsole.exe"), "1.20.3.0");
            Assert.Equal("1.20.3.0", host.RunSetup("VerFindProductVersion", Ics("Bin/AcquityConsole.exe")));

            // AutoLoader.xml is dated back one day, so the components file is the newer one, and 1
            // is expected for this argument order.
            File.SetLastWriteTime(Ics("Bin/AutoLoader.xml"), DateTime.Now.AddDays(-1));
            Assert.Equal("1", host.RunSetup("CompareFileTimeStamp", Ics("Bin/AcquityComponents.xml"), Ics("Bin/AutoLoader.xml")));
            // The launched program's exit code, 4, comes back as text. The last argument is the
            // wait value.
            Assert.Equal("4", host.RunSetup("LaunchAppAndWaitEx", "bash", "-c 'exit 4'", host.Root, "10000"));
        }

        [Fact]
        public void RegistryFixesFirewallAndObsoleteConnectionsAreApplied()
        {
            // This action is expected to write the standard-profile list, whereas the companion
            // run in CompanionTests wrote the domain-profile list.
            const string FirewallList = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile\AuthorizedApplications\List";
            const string Clsid = @"CLSID\{94F4F66E-59BE-412E-BB12-B87AC0A2AB7E}\InprocServer32";
            host.Gac("Talrelor.ACQUITY.LogWriter", "1.40.0.0");
            host.SetValue(Clsid, "Assembly", "Talrelor.ACQUITY.LogWriter, Version=1.0.0.0", "ClassesRoot");
            // A per-user value under the Users hive that DeleteAllUsersMSSettings must remove.
            host.SetValue(@"S-1-5-21\Software\Velrevel\Kestrel\4.0", "MS_PARA", "x", "Users");
            Directory.CreateDirectory(Ics("Connections INSIGHT/Bin"));

            host.RunSetup("ConfigWindowsFirewallException", "true");
            host.RunSetup("RemoveObsoleteConnectionsInsight");
            // a;b stores a and b. Then b c.dll adds c.dll without repeating b, so the stored
            // strings are a, b and c.dll, which read as abc.dll once line breaks are stripped.
            host.RunSetup("RegDbSetMultiStringValue", @"SOFTWARE\Talrelor\Names", "List", "a;b");
            host.RunSetup("RegDbSetMultiStringValue", @"SOFTWARE\Talrelor\Names", "List", "b c.dll");
            // FixICSSetupRegistryKeys is expected to leave VersionMinor at 30 on the product's
            // uninstall key.
            host.RunSetup("FixICSSetupRegistryKeys");
            host.RunSetup("FixICSCOMRegistryKeys");
            host.RunSetup("DeleteAllUsersMSSettings");

            Assert.Contains(":*:Enabled:ACQUITYServer", host.GetValue(FirewallList, Ics("Bin/ACQUITYServer.exe")));
            Assert.False(Directory.Exists(Ics("Connections INSIGHT")));
            Assert.Equal("abc.dll", host.GetValue(@"SOFTWARE\Talrelor\Names", "List").Replace("\n", string.Empty).Replace("\r", string.Empty));
            Assert.Equal("30", host.GetValue(WindowsHost.UninstallKey + WindowsHost.BsmProductCode, "VersionMinor"));
            Assert.Equal("Talrelor.ACQUITY.LogWriter, Version=1.40.0.0, Culture=neutral, PublicKeyToken=6C13FD0B3604DE03", host.GetValue(Clsid, "Assembly", "ClassesRoot"));
            Assert.Null(host.GetValue(@"S-1-5-21\Software\Velrevel\Kestrel\4.0", "MS_PARA", "Users"));
        }

        [Fact]
        public void ConsoleIsSyncedFromTheAppStoreAndConnectionsInsightFromItsSource()
        {
            // The installed console (1.20) is older than the copy in the 1.30 store folder, which
            // also holds a server file to be synced.
            WindowsHost.WriteAssembly(Ics("Bin/AcquityConsole.exe"), "1.20.0.0");
            WindowsHost.WriteAssembly(Path.Combine(host.WinDir, "IcsAppStore/1.30/AcquityConsole.exe"), "1.30.0.0");
            File.WriteAllText(Path.Combine(host.WinDir, "IcsAppStore/1.30/AcquityServer.exe"), "server");
            string source = Path.Combine(host.Root, "ci");
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "ci.dll"), "ci");

            // GetSyncConsoleVersion names the store folder that is newer than the installed
            // console. After SyncConsole copies it in, the same call returns empty.
            Assert.Equal("1.30", host.RunSetup("GetSyncConsoleVersion"));
            host.RunSetup("ValidateConsole");
            host.RunSetup("SyncConsole");
            // SyncCI copies the source folder's files into Connections INSIGHT/Bin.
            host.RunSetup("SyncCI", source);

            Assert.Equal("1.30.0.0", host.RunSetup("VerFindProductVersion", Ics("Bin/AcquityConsole.exe")));
            Assert.Equal("server", File.ReadAllText(Ics("Bin/AcquityServer.exe")));
            Assert.Equal(string.Empty, host.RunSetup("GetSyncConsoleVersion"));
            Assert.Equal("ci", File.ReadAllText(Ics("Connections INSIGHT/Bin/ci.dll")));

            string appStore = Path.Combine(host.WinDir, "ICSAppStore/1.50");
            WindowsHost.WriteAssembly(Path.Combine(appStore, "AcquityConsole.exe"), "1.50.0.0");
            // CleanupIcsAppStore must delete the console left in the 1.50 store folder.
            host.RunSetup("CleanupIcsAppStore");
            Assert.False(File.Exists(Path.Combine(appStore, "AcquityConsole.exe")));
        }

        [Fact]
        public void FirmwareIsDeployedByNameOrPackageAndRemovedByPackage()
        {
            string media = Path.Combine(host.Root, "media");
            // The images sit in fw next to the setup folder passed to the actions, and the package
            // definition for ACQ-BSM lists only b.sft.
            Firmware(Path.Combine(media, "fw/a.sft"), "2.0");
            Firmware(Path.Combine(media, "fw/b.sft"), "1.0");
            Directory.CreateDirectory(Path.Combine(media, "setup"));
            File.WriteAllText(Path.Combine(media, "setup/bsm.pkgdef"), "<Package><ProductName>ACQ-BSM</ProductName><Firmware><File>b.sft</File></Firmware></Package>");
            Directory.CreateDirectory(Ics("Settings"));

            // Deploying by file name copies only a.sft into Firmware.
            host.RunSetup("DeployFirmware", Path.Combine(media, "setup"), "a.sft");
            Assert.True(File.Exists(Ics("Firmware/a.sft")));
            Assert.False(File.Exists(Ics("Firmware/b.sft")));

            // The package is matched by product name regardless of case: acq-bsm matches ACQ-BSM.
            // Its listed image is copied, and the pkgdef is stored in Settings under the product
            // name.
            host.RunSetup("DeployFirmwareEx", Path.Combine(media, "setup"), "acq-bsm");
            Assert.True(File.Exists(Ics("Firmware/b.sft")));
            Assert.True(File.Exists(Ics("Settings/ACQ-BSM.pkgdef")));

            // Removal by package deletes only the images that package lists, so a.sft stays.
            host.RunSetup("RemoveFirmwareEx", "ACQ-BSM");
            Assert.False(File.Exists(Ics("Firmware/b.sft")));
            Assert.True(File.Exists(Ics("Firmware/a.sft")));
        }

        [Fact]
        public void EmpowerLogGetsTheTrimmedMessage()
        {
            // The message is trimmed and written as a line to empower.log in the host's Windows
            // folder.
            host.RunSetup("WriteToEmpowerLog", "  Setup done  ");
            Assert.Contains("Setup done" + Environment.NewLine, File.ReadAllText(Path.Combine(host.WinDir, "empower.log")));
        }

        private static void Firmware(string path, string version)
        {
            // Writes a padded header with the given version and an empty serial number as a
            // firmware image, creating its folder first.
            FlashHeader header = new FlashHeader();
            header.ProdName = "BSM";
            header.Version = version;
            header.SerialNumber = string.Empty;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, header.GetBytes(true));
        }
    }
}
