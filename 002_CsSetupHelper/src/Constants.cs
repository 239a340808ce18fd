/*
 * Holds the shared string literals the setup helper reads: registry paths for the vendor keys,
 * their 32- and 64-bit views, uninstall roots and firewall authorized application lists; file
 * names for logs, the checksum shell and component XML files; product name strings; hive
 * abbreviations; and two product codes. All fields are internal static readonly, so only code in
 * this assembly can read them.
 */
using System;
using System.Collections.Generic;

namespace Talrelor.Deployment.SetupHelper
{
    /// <summary>
    /// Constants used in the assembly.
    /// </summary>
    public sealed class Constants
    {
        /// <summary>
        /// TalrelorRegKey and TalrelorRegKey86 hold the same path. TalrelorRegKey64 is the
        /// Wow6432Node path under which Windows shows 32-bit registry keys in the 64-bit view.
        /// </summary>
        internal static readonly string TalrelorRegKey = @"SOFTWARE\Talrelor";
        internal static readonly string TalrelorRegKey86 = @"SOFTWARE\Talrelor";
        internal static readonly string TalrelorRegKey64 = @"SOFTWARE\Wow6432Node\Talrelor";
        internal static readonly string RegKeyEmpower = @"SOFTWARE\Talrelor\Empower";
        internal static readonly string MassLynxRegKey = @"SOFTWARE\Velrevel";
        /// <summary>
        /// Both uninstall roots end with a backslash, so a product code can be appended directly to
        /// form its uninstall key.
        /// </summary>
        internal static readonly string UninstallRegKeyRoot32
            = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        internal static readonly string UninstallRegKeyRoot64
            = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
        internal static readonly string HkcrInstallerProduct = @"Installer\Products";
        /// <summary>
        /// Name of the installer value that is read next to the uppercase vendor strings below.
        /// </summary>
        internal static readonly string StrInstallerComments = "Comments";
        internal static readonly string StrTalrelor = "TALRELOR";
        internal static readonly string StrTheTalrelor = "THE TALRELOR";
        internal static readonly string FileChecksumshellbat = "ChecksumShell.bat";
        internal static readonly string RegNameHelperPath = "HelperPath";
        /// <summary>
        /// Authorized application list paths for the domain and standard firewall profiles.
        /// </summary>
        internal static readonly string DomainProfile =
            @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\DomainProfile\AuthorizedApplications\List";
        internal static readonly string StandardProfile =
            @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile\AuthorizedApplications\List";


        internal static readonly string Mil0 = "mil0.dll";
        internal static readonly string FileTalrelorAcquityUtilities = "Talrelor.ACQUITY.Utilities.dll";
        internal static readonly string FileIcopTmp = "icop.tmp";
        internal static readonly string FileIcopLog = "icop.log";
        internal static readonly string FileIcsLog = "TalrelorICS.log";
        internal static readonly string FileEmpowerLog = "empower.log";
        internal static readonly string FileIcsErrorLog = "ICSCompanionError.log";
        /// <summary>
        /// A string.Format pattern whose {0} is placed after a tab and asterisks.
        /// </summary>
        internal static readonly string StrAst = "\t******* {0}";
        internal static readonly string StrTab = "\t";
        internal static readonly string StrDotNetFx = "DotNetFX";
        internal static readonly string PRODUCT_CONNECTIONS = "CONNECTIONS";
        internal static readonly string PRODUCT_LOCAL_CONSOLE_CONTROLLER = "LOCAL CONSOLE CONTROLLER";
        internal static readonly string PRODUCT_COLUMNS_CALCULATOR = "COLUMNS CALCULATOR";
        internal static readonly string PRODUCT_AGILENT_LC_CONTROL_SOFTWARE = "AGILENT LC CONTROL SOFTWARE";
        internal static readonly string PRODUCT_AGILENT_LC = "AGILENT LC";

        internal static readonly string PublicKeyToken = "6C13FD0B3604DE03";
        internal static readonly string AcquityComponentsXml = "AcquityComponents.xml";
        internal static readonly string ConsoleComponentsXml = "ConsoleComponents.xml";
        internal static readonly string TalrelorConsoleClientExe = "Talrelor.Console.Client.exe";
        internal static readonly string Skckm2 = "skckm2.exe";
        /// <summary>
        /// Short hive names for HKEY_LOCAL_MACHINE, HKEY_CURRENT_USER and HKEY_CLASSES_ROOT.
        /// </summary>
        internal static readonly string STR_HKLM = "HKLM";
        internal static readonly string STR_HKCU = "HKCU";
        internal static readonly string STR_HKCR = "HKCR";

        /// <summary>
        /// Braced product codes. ConfigureSystem requires both to be installed before it rebuilds
        /// acq-md.cks.
        /// </summary>
        internal static readonly string PRODUCT_CODE_QDA = "{2779C9F0-3820-47C5-B301-0AAE4E1FF84C}";
        internal static readonly string PRODUCT_CODE_SQD2 = "{C5F3CA0F-A92A-4CFE-B536-64264B5C0DFA}";
    }
}
