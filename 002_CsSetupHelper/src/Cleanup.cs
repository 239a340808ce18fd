using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Talrelor.Deployment.SetupHelper
{
    /// <summary>
    /// Clean up steps run at the end of the configuration.
    /// </summary>
    internal class Cleanup
    {
        /// <summary>
        /// Redirects the pseudo (en-US) Talrelor assemblies of the GAC in machine.config.
        /// </summary>
        public static void UpdateMachineConfigForPseudo()
        {
            FileUtil.UpdateMachineConfigForPseudo(GACUtilEx.GetTalrelorPseudoAssembliesFromGAC());
        }

        /// <summary>
        /// Deletes the instrument keys whose short name no installed product has.
        /// </summary>
        public static void DeleteLeftoverRegistryKeys()
        {
            try
            {
                // The key is opened writable because stale subkeys are deleted below.
                using (RegistryKey instrumentsKey = Registry.LocalMachine.OpenSubKey(Utilities.TalrelorRoot + @"\Instruments", true))
                {
                    if (instrumentsKey == null)
                    {
                        // With no Instruments key, there is nothing to clean.
                        return;
                    }

                    List<string> shortNames = new List<string>();
                    foreach (object shortName in Utilities.GetInstalledProducts().Values)
                    {
                        // Both sides are upper-cased, so the match ignores case. A value that is
                        // not a string throws here.
                        shortNames.Add(((string)shortName).ToUpper());
                    }

                    foreach (string subKeyName in instrumentsKey.GetSubKeyNames())
                    {
                        if (!shortNames.Contains(subKeyName.ToUpper()))
                        {
                            instrumentsKey.DeleteSubKeyTree(subKeyName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure ends the cleanup and is only logged. Keys deleted before the failure
                // stay deleted.
                Logger.WriteToErrorLog(ex.Message);
            }
        }
    }
}
