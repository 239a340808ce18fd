using System.CodeDom.Compiler;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel.Design;
using System.Management;
using System.ServiceProcess;
using System.Xml.Xsl;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;

namespace Talrelor.Deployment.SetupHelper
{
    public enum WindowsVersion
    {
        Win_Unknown,
        Win95,
        Win95_OSR2,
        Win98,
        Win98_SE,
        WinMe,
        WinNT,
        WinNT_351,
        WinNT_40_Workstation,
        WinNT_40_Server,
        WinNT_40_Server_Enterprise,
        Win2000_Unknown,
        Win2000_Professional,
        Win2000_Server,
        Win2000_Server_Datacenter,
        Win2000_Server_Advanced,
        WinXP,
        WinXP_Home,
        WinXP_Professional,
        WinXP_Professional_x64,
        WinServer2003,
        WinServer2003_Enterprise,
        WinServer2003_Datacenter,
        WinServer2003_WebEdition,
        WinServer2003_IA64,
        WinServer2003_IA64_Enterprise,
        WinServer2003_IA64_Datacenter,
        WinServer2003_AMD64,
        WinServer2003_AMD64_Enterprise,
        WinServer2003_AMD64_Datacenter,
        WinServer2003_R2,
        WinVista,
        WinVistaUnlincensed,
        WinVistaUltimate,
        WinVistaBusiness,
        WinVistaEnterprise,
        WinVistaHome,
        WinVistaHomeBasic,
        WinVistaHomePremium,
        WinVistaStarter,
        WinServer2008,
        WinServer2008Unlincensed,
        WinServer2008_Enterprise,
        WinServer2008_Enterprise_Core,
        WinServer2008_Enterprise_Full,
        WinServer2008_Enterprise_IA64,
        WinServer2008_Datacenter,
        WinServer2008_Datacenter_Core,
        WinServer2008_Datacenter_Full,
        WinServer2008_Standard,
        WinServer2008_Standard_Core,
        WinServer2008_Standard_Full,
        WinServer2008_WebServer,
        WinServer2008_R2,
        WinServer2008_R2_Enterprise,
        WinHomeServer,
        Win7,
        Win7Unlincensed,
        Win7Ultimate,
        Win7Professional,
        Win7Business,
        Win7Enterprise,
        Win7Home,
        Win7HomeBasic,
        Win7HomePremium,
        Win7Starter,
        Win32s
    }
}
