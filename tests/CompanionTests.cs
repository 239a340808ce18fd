/*
 * Runs the companion program end to end on a WindowsHost and checks the files, registry values and
 * logs it leaves behind. xUnit creates a new instance for each test, so the constructor's
 * InstallIcs and the matching Dispose give every test its own installation, and nothing carries
 * over between tests. Each test drives the host through RunCompanion, expects exit code 0, and
 * then reads results back through Load, GetValue and Log. The tests cover a plain configure run,
 * the /checksum switch, and /validate both on a consistent installation and after faults are
 * introduced.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace SetupTools.Tests
{
    /// <summary>
    /// Runs the ICS Companion (Program.Main) under Mono on a stand-in host with an ICS installation.
    /// </summary>
    public class CompanionTests : System.IDisposable
    {
        /// <summary>
        /// Domain-profile list of authorized applications. The first test expects the server
        /// executable here, with the value name set to its full path and the data set to path,
        /// scope, state and name joined by colons.
        /// </summary>
        private const string FirewallList =
            @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\DomainProfile\AuthorizedApplications\List";

        private readonly WindowsHost host = new WindowsHost();

        public CompanionTests()
        {
            host.InstallIcs();
        }

        public void Dispose()
        {
            host.Dispose();
        }

        [Fact]
        public void ConfigureWritesRedirectsVersionsInstrumentsFirewallAndChecksumEntries()
        {
            host.SetValue(WindowsHost.InstrumentsKey, "DHCPServerAddress", "127.0.0.1");

            Assert.Equal(0, host.RunCompanion());

            Assert.Equal("1.30.0.0", WindowsHost.RedirectOf(host.Load(host.MachineConfig), "Talrelor.ACQUITY.Utilities"));
            Assert.Equal("1.30.2.0", WindowsHost.RedirectOf(host.Load(host.DotNet4MachineConfig), "Talrelor.ACQUITY.CommonForms"));

            // The components file must carry the same versions as the redirects and gain the
            // installed instrument's section. AutoLoader.xml must gain that instrument's loader.
            XmlDocument components = host.Load(Path.Combine(host.Ics, "Bin/AcquityComponents.xml"));
            Assert.Equal("1.30.2.0", components.SelectSingleNode("//CommonForms/Forms/Version").InnerText);
            Assert.Equal("1.30.0.0", components.SelectSingleNode("//System/Util/Version").InnerText);
            Assert.NotNull(components.SelectSingleNode("//InstrumentConfig/ACQ-TUV"));
            Assert.NotNull(host.Load(Path.Combine(host.Ics, "Bin/AutoLoader.xml")).SelectSingleNode("/AutoLoader/Loaders/ACQ-BSMLoader"));

            string server = Path.Combine(host.Ics, "Bin/ACQUITYServer.exe");
            // The entry's data repeats the full server path and then appends
            // ":*:Enabled:ACQUITYServer".
            Assert.Equal(server + ":*:Enabled:ACQUITYServer", host.GetValue(FirewallList, server));
            Assert.Equal("127.0.0.2", host.GetValue(WindowsHost.InstrumentsKey, "DHCPStartAddress"));
            // VersionMinor is read back as the string 30 under the product's uninstall key,
            // matching the 1.30 versions above.
            Assert.Equal("30", host.GetValue(WindowsHost.UninstallKey + WindowsHost.BsmProductCode, "VersionMinor"));
            // The installed instrument's checksum file must be listed under an Instrument element
            // whose type attribute is the product name.
            Assert.NotNull(host.Load(Path.Combine(host.Ics, "ICSChecksum.xml")).SelectSingleNode("/Checksum/Instrument[@type='ACQ-BSM']/cks[.='acq-bsm.cks']"));
            Assert.Contains("Companion Ended", host.Log("Temp/ICSCompanion.log"));
        }

        [Fact]
        public void ConfigureWithChecksumOnEmpowerAndMassLynxUpdatesTheChecksumShell()
        {
            // Sets up a folder with a Bin directory and an empty ChecksumShell.bat, registers that
            // Bin as BinDir, and sets the Product value, so the /checksum run finds a shell to
            // edit.
            string empower = Path.Combine(host.Root, "Empower");
            Directory.CreateDirectory(Path.Combine(empower, "Bin"));
            File.WriteAllText(Path.Combine(empower, "ChecksumShell.bat"), string.Empty);
            host.SetValue(@"SOFTWARE\Talrelor\Empower", "BinDir", Path.Combine(empower, "Bin"));
            host.SetValue(@"SOFTWARE\Velrevel", "Product", "MassLynx");
            host.SetValue(WindowsHost.InstrumentsKey, "DHCPServerAddress", "127.0.0.1");

            // In /checksum mode the run adds the common checksum file to the shell and leaves a
            // .bak copy beside it. It also leaves DHCPStartAddress unset even though a server
            // address exists, which is how this mode differs from the plain run.
            Assert.Equal(0, host.RunCompanion("/checksum"));

            string shell = File.ReadAllText(Path.Combine(empower, "ChecksumShell.bat"));
            Assert.Contains(Path.Combine(host.Ics, "Bin/cmn.cks"), shell);
            Assert.True(File.Exists(Path.Combine(empower, "ChecksumShell.bat.bak")));
            Assert.Null(host.GetValue(WindowsHost.InstrumentsKey, "DHCPStartAddress"));
            Assert.Contains("Register InstrIDL", host.Log("Temp/ICSCompanion.log"));
        }

        [Fact]
        public void ValidateNamesEachFaultAndNoneOnAConsistentInstallation()
        {
            // A first plain run brings the installation into a consistent state. Its log is then
            // deleted, so the validation output below is read on its own.
            Assert.Equal(0, host.RunCompanion());
            File.Delete(Path.Combine(host.WinDir, "TalrelorICS.log"));

            // On the consistent installation, the log must contain none of the four fault messages
            // checked further down.
            Assert.Equal(0, host.RunCompanion("/validate"));
            string log = host.Log("TalrelorICS.log");
            Assert.Contains("Companion Validation Started", log);
            Assert.DoesNotContain("Incorrect Assembly Version", log);
            Assert.DoesNotContain("Talrelor.ACQUITY.CommonForms.dll", log);
            Assert.DoesNotContain("firewall", log);
            Assert.DoesNotContain("Incorrect Version found", log);

            string machineConfig = File.ReadAllText(host.MachineConfig).Replace("newVersion=\"1.30.0.0\"", "newVersion=\"1.20.0.0\"");
            File.WriteAllText(host.MachineConfig, machineConfig);
            string componentsFile = Path.Combine(host.Ics, "Bin/AcquityComponents.xml");
            File.WriteAllText(componentsFile, File.ReadAllText(componentsFile).Replace("1.30.2.0", "1.29.0.0"));
            host.Write("Bin/NewServer.exe", "not a managed program");
            host.SetValue(WindowsHost.UninstallKey + WindowsHost.BsmProductCode, "VersionMajor", 2);
            File.Delete(Path.Combine(host.WinDir, "TalrelorICS.log"));

            // With /dm the "Companion Validation Started" line is expected to disappear while
            // every fault is still logged. The exit code stays 0 even though faults are found.
            Assert.Equal(0, host.RunCompanion("/validate", "/dm"));
            log = host.Log("TalrelorICS.log");
            Assert.DoesNotContain("Companion Validation Started", log);
            Assert.Contains("Incorrect Assembly Version found for Talrelor.ACQUITY.Utilities.  Expected Version \"1.30.0.0\", but found Version \"1.20.0.0\"", log);
            Assert.Contains("Forms: Talrelor.ACQUITY.CommonForms.dll", log);
            // The new executable is reported by its full path because no firewall entry exists for
            // it.
            Assert.Contains(Path.Combine(host.Ics, "Bin/NewServer.exe") + ": Talrelor Interable Console Host Service is not added to windows firewall", log);
            Assert.Contains("Incorrect Version found for ACQUITY BSM", log);
        }
    }
}
