/*
 * Controls Windows services during setup by starting, stopping, deleting, finding and enabling or
 * disabling them by name. Each method catches its own exceptions and writes them to Logger's error
 * log instead of throwing. EnableDisableService combines the others: it stops the service before
 * disabling it, reconfigures the start type through sc.exe via ProcessUtil, and starts the service
 * after enabling it.
 */
using System;
using System.ServiceProcess;
using System.Security.Principal;
using System.Management;

namespace Talrelor.Deployment.SetupHelper
{
    internal class ServiceUtil
    {
        /// <summary>
        /// bring a service up to running state
        /// </summary>
        /// <param name="svcName"></param>
        public static void StartService(string svcName)
        {
            try
            {
            foreach (ServiceController sc in ServiceController.GetServices())
            {
                // Names are compared case-insensitively through ToUpper, and a service that is
                // already running is skipped; a null svcName throws here and is logged.
                if ((sc.ServiceName.ToUpper() == svcName.ToUpper()) && (sc.Status != ServiceControllerStatus.Running))
                {
                    sc.Start();
                        // If the service is not running within 30 seconds, WaitForStatus throws,
                        // the outer catch logs it, and the rest of the loop is skipped.
                        sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
                }
            }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
        }

        public static bool StopService(string svcName)
        {
            bool stopped = false;
            try
            {
                ServiceController sc = new ServiceController(svcName);
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    sc.Stop();
                }

                // The wait is capped at 5 seconds, and its timeout is swallowed so that the status
                // checks below decide what happens next.
                TimeSpan tm = new TimeSpan(0, 0, 5);
                try
                {
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, tm);
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                }
                // The return value reflects the status after the 5-second wait only, so it stays
                // false even if the NET STOP fallback below later succeeds.
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    stopped = true;
                }

                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    String processPath = "NET";
                    // Double quotes are removed so that the name cannot end the quoted argument
                    // early.
                    String argument = String.Format("STOP \"{0}\"", (svcName ?? string.Empty).Replace("\"", string.Empty));
                    ProcessUtil.CreateProcessEx(processPath, argument, true);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }

            return stopped;
        }
      
        public static void DeleteService(string svcName)
        {
            try
            {
                // Backslashes and single quotes are escaped for the WQL string literal, so a'b
                // becomes a\'b.
                string escapedName = (svcName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                // Every matching Win32_Service instance is deleted, and no match means nothing
                // happens.
                using (ManagementObjectSearcher query = new ManagementObjectSearcher(String.Format("SELECT * FROM Win32_Service WHERE Name = '{0}'", escapedName)))
                    foreach (ManagementObject d in query.Get())
                        d.Delete();
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
        }

        public static bool FindService(string svcName)
        {
            bool ret = false;
            try
            {
                foreach (ServiceController sc in ServiceController.GetServices())
                {
                    // The loop does not stop on a match, so every service is scanned.
                    if ((sc.ServiceName.ToUpper() == svcName.ToUpper()))
                    {
                        ret = true; // Found it
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }

            return ret;
        }
    
        public static void EnableDisableService(string svcName, bool enable = true)
        {
            try
            {
                if (!enable)
                {
                    StopService(svcName);
                }

                string quotedName = (svcName ?? string.Empty).Replace("\"", string.Empty);
                String processPath = "SC";
                // sc.exe requires a space after "start=".
                String argument = String.Format("CONFIG \"{0}\" start= auto", quotedName); 
                if (!enable)
                {
                    argument = String.Format("CONFIG \"{0}\" start= disabled", quotedName); 
                }

                // The service is stopped before this reconfiguration when disabling, and started
                // after it when enabling.
                ProcessUtil.CreateProcessEx(processPath, argument, true);

                if (enable)
                {
                    StartService(svcName);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
        }
    }
}
