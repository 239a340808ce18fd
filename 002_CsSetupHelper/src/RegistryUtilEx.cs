using System;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace Talrelor.Deployment.SetupHelper
{
    /// <summary>
    /// Registry helpers of the custom actions; HKLM unless a root is given.
    /// A missing key or value reads as empty.
    /// </summary>
    internal class RegistryUtilEx
    {
        /// <summary>
        /// Reads a value of an HKLM key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="name">The value name.</param>
        /// <returns>The value as text; empty when absent.</returns>
        public static string RegGetValue(string key, string name)
        {
            return RegGetValue(Registry.LocalMachine, key, name);
        }

        /// <summary>
        /// Reads a value of a key.
        /// </summary>
        /// <param name="root">The root key.</param>
        /// <param name="key">The key.</param>
        /// <param name="name">The value name; null for the default value.</param>
        /// <returns>The value as text; empty when absent.</returns>
        public static string RegGetValue(RegistryKey root, string key, string name)
        {
            try
            {
                // OpenSubKey returns null for a missing key, which the next line turns into an
                // empty string rather than an error.
                using (RegistryKey registryKey = root.OpenSubKey(key))
                {
                    object value = registryKey == null ? null : registryKey.GetValue(name);
                    // Non-string values come back through ToString. A DWORD 5 reads as "5", and a
                    // multi-string reads as "System.String[]".
                    return value == null ? string.Empty : value.ToString();
                }
            }
            catch (Exception ex)
            {
                // Errors such as denied access are logged and read as empty, the same as an absent
                // value.
                Logger.WriteToErrorLog(ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes a string value of an HKLM key, creating the key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="name">The value name.</param>
        /// <param name="value">The value.</param>
        public static void RegSetValue(string key, string name, string value)
        {
            RegSetValueEx(key, name, value, RegistryValueKind.String);
        }

        /// <summary>
        /// Writes a value of the given kind of an HKLM key, creating the key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="name">The value name.</param>
        /// <param name="value">The value.</param>
        /// <param name="kind">The value kind.</param>
        public static void RegSetValueEx(string key, string name, object value, RegistryValueKind kind)
        {
            try
            {
                // CreateSubKey opens an existing key and creates any missing parents, so a missing
                // path is not an error.
                using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(key))
                {
                    registryKey.SetValue(name, value, kind);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; the caller gets no sign that the value was not
                // written.
                Logger.WriteToErrorLog(ex.Message);
            }
        }

        /// <summary>
        /// Reads a multi-string value of an HKLM key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="name">The value name.</param>
        /// <returns>The strings; none when absent.</returns>
        public static string[] RegGetValueMulti(string key, string name)
        {
            try
            {
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(key))
                {
                    // A value of another kind, such as a single string, is not converted and reads
                    // as no strings.
                    string[] values = registryKey == null ? null : registryKey.GetValue(name) as string[];
                    return values ?? new string[0];
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
                return new string[0];
            }
        }

        /// <summary>
        /// Lists the sub keys of a key.
        /// </summary>
        /// <param name="root">The root key.</param>
        /// <param name="key">The key; empty for the root itself.</param>
        /// <returns>The sub key names; none when the key is absent.</returns>
        public static string[] RegGetSubKeyNames(RegistryKey root, string key)
        {
            try
            {
                // An empty key lists the sub keys of the root itself.
                if (string.IsNullOrEmpty(key))
                {
                    return root.GetSubKeyNames();
                }

                using (RegistryKey registryKey = root.OpenSubKey(key))
                {
                    return registryKey == null ? new string[0] : registryKey.GetSubKeyNames();
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
                return new string[0];
            }
        }

        /// <summary>
        /// Deletes a value when it is there.
        /// </summary>
        /// <param name="hive">HKLM, HKCU, HKCR or HKU.</param>
        /// <param name="key">The key.</param>
        /// <param name="name">The value name.</param>
        public static void RegDeleteValue(string hive, string key, string name)
        {
            // Any hive name other than HKCU, HKCR or HKU, null included, falls back to HKLM.
            RegistryKey root = Registry.LocalMachine;
            if (hive == Constants.STR_HKCU)
            {
                root = Registry.CurrentUser;
            }
            else if (hive == Constants.STR_HKCR)
            {
                root = Registry.ClassesRoot;
            }
            else if (hive == "HKU")
            {
                root = Registry.Users;
            }

            try
            {
                // Opened writable because DeleteValue needs write access.
                using (RegistryKey registryKey = root.OpenSubKey(key, true))
                {
                    if (registryKey != null)
                    {
                        // false: a value that is already gone is not an error.
                        registryKey.DeleteValue(name, false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
        }

        /// <summary>
        /// Grants the sid full control of a key and its sub keys.
        /// </summary>
        /// <param name="root">The root key.</param>
        /// <param name="key">The key.</param>
        /// <param name="sid">The sid to grant.</param>
        public static void SetRegistryPermission(RegistryKey root, string key, WellKnownSidType sid)
        {
            try
            {
                // FullControl is asked on open because SetAccessControl needs the right to change
                // permissions.
                using (RegistryKey registryKey = root.OpenSubKey(key, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl))
                {
                    if (registryKey != null)
                    {
                        RegistrySecurity security = registryKey.GetAccessControl();
                        // The new rule is added beside the existing ones and is inherited by sub
                        // keys and their values.
                        security.AddAccessRule(new RegistryAccessRule(
                            new SecurityIdentifier(sid, null),
                            RegistryRights.FullControl,
                            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                            PropagationFlags.None,
                            AccessControlType.Allow));
                        registryKey.SetAccessControl(security);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }
        }

        /// <summary>
        /// Logs ICI_Error_Registry_Permission when the sid lacks full control of the key
        /// or it cannot be checked.
        /// </summary>
        /// <param name="root">The root key.</param>
        /// <param name="key">The key.</param>
        /// <param name="sid">The sid that needs full control.</param>
        public static void ValidateRegistryPermission(RegistryKey root, string key, WellKnownSidType sid)
        {
            bool granted = false;
            try
            {
                // A missing key gives null here, which throws below and so counts as not granted.
                using (RegistryKey registryKey = root.OpenSubKey(key))
                {
                    SecurityIdentifier identifier = new SecurityIdentifier(sid, null);
                    // Inherited rules count too. Each rule is judged alone, so full control split
                    // across several rules is not granted.
                    foreach (RegistryAccessRule rule in registryKey.GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier)))
                    {
                        if (rule.IdentityReference == identifier &&
                            rule.AccessControlType == AccessControlType.Allow &&
                            (rule.RegistryRights & RegistryRights.FullControl) == RegistryRights.FullControl)
                        {
                            granted = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToErrorLog(ex.Message);
            }

            if (!granted)
            {
                // The key is the only format argument of the message.
                Logger.WriteToAllLogsEx(string.Format(Program.ResourceManager.GetString("ICI_Error_Registry_Permission"), key));
            }
        }
    }
}
