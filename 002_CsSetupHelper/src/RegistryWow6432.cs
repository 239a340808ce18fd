using System;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Collections;

namespace Talrelor.Deployment.SetupHelper
{
	/// <summary>
	/// P/Invoke wrappers over the native registry API that reach a chosen registry view, 64-bit or
	/// 32-bit, whatever the bitness of this process. Most methods report failure as -1, false or
	/// null rather than throwing.
	/// </summary>
	public static class RegistryWow6432
	{
	    /// <summary>
	    /// Access mask bits for RegOpenKeyEx and RegCreateKeyEx, combined with |.
	    /// </summary>
	    [Flags]
	    public enum RegSAM
	    {
	        QueryValue = 0x00000001,
	        SetValue = 0x00000002,
	        CreateSubKey = 0x00000004,
	        EnumerateSubKeys = 0x00000008,
	        Notify = 0x00000010,
	        CreateLink = 0x00000020,
	        WOW64_32Key = 0x00000200,
	        /// <summary>
	        /// The two WOW64 bits pick the registry view and are or-ed into each open or create
	        /// below.
	        /// </summary>
	        WOW64_64Key = 0x00000100,
	        /// <summary>
	        /// WOW64_Res covers both view bits together.
	        /// </summary>
	        WOW64_Res = 0x00000300,
            /// <summary>
            /// Read and Execute share one mask, which already holds QueryValue, EnumerateSubKeys
            /// and Notify.
            /// </summary>
            Read = 0x00020019,
            /// <summary>
            /// Write holds SetValue and CreateSubKey but not QueryValue, so a handle opened with it
            /// alone cannot read values.
            /// </summary>
            Write = 0x00020006,
            Execute = 0x00020019,
	        AllAccess = 0x000f003f
	    }

	    /// <summary>
	    /// Options of RegCreateKeyEx; NonVolatile keeps the key across restarts.
	    /// </summary>
	    [Flags]
	    public enum RegOption
	    {
	        NonVolatile = 0x0000,
	        Volatile = 0x0001,
	        CreateLink = 0x0002,
	        BackupRestore = 0x0004,
	        OpenLink = 0x0008
	    }

	    [Flags]
	    public enum RegResult
	    {
	        CreatedNewKey = 0x00000001,
	        OpenedExistingKey = 0x00000002
	    }

	    // Allocates UIntPtr values for the predefined registry hives
        public static UIntPtr HKEY_CLASSES_ROOT = new UIntPtr(0x80000000u);
        /// <summary>
        /// Predefined hive handles, passed straight to the API without being opened or closed.
        /// </summary>
        public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        public static UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);

	    // Use P/Invoke to call the native function we need to call
        [DllImport("Advapi32.dll")]
	    public static extern uint RegOpenKeyEx(UIntPtr hKey, string lpSubKey, uint ulOptions, int samDesired, out IntPtr phkResult);
        /// <summary>
        /// Handles from RegOpenKeyEx are IntPtr and use this overload; those from RegCreateKeyEx
        /// are UIntPtr and use the private one.
        /// </summary>
        [DllImport("Advapi32.dll")]
	    public static extern uint RegCloseKey(IntPtr hKey);
        [DllImport("advapi32.dll", SetLastError = true)]
	    private static extern int RegCloseKey(UIntPtr hKey);

	    [DllImport("advapi32.dll")]
	    public static extern int RegQueryValueEx(IntPtr hKey, string lpValueName, int lpReserved, 
	                                                              ref uint lpType, StringBuilder lpData, ref uint lpcbData);

	    /// <summary>
	    /// With no CharSet this binds to the ANSI entry point. Data goes as single-byte text, and
	    /// lpcbData counts one byte per character plus the terminator.
	    /// </summary>
	    [DllImport("advapi32.dll", SetLastError = true)]
	    public static extern int RegSetValueEx(IntPtr hKey, [MarshalAs(UnmanagedType.LPStr)] 
                                                               string lpValueName, int lpReserved, uint lpType, StringBuilder lpData, uint lpcbData);

	    /// <summary>
	    /// The Unicode overloads take the data size in bytes, two per character.
	    /// </summary>
	    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
	    private static extern int RegSetValueEx(
				IntPtr hKey, string valueName,
				IntPtr reserved, RegistryValueKind type, StringBuilder data, int rawDataLength);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegSetValueEx(
                IntPtr hKey, string valueName,
                IntPtr reserved, RegistryValueKind type, string data, int rawDataLength);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegSetValueEx(
                IntPtr hKey, string valueName,
                IntPtr reserved, RegistryValueKind type, byte[] rawData, int rawDataLength);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
	    private static extern int RegSetValueEx(
				IntPtr hKey, string valueName,
				IntPtr reserved, RegistryValueKind type, ref int data, int rawDataLength);

	    /// <summary>
	    /// lpcValueName goes in as the buffer size in characters and comes out as the length of the
	    /// name written.
	    /// </summary>
	    [DllImport("advapi32.dll", SetLastError = true)]
        public static extern uint RegEnumValue(IntPtr hKey, uint dwIndex, StringBuilder lpValueName,
            ref uint lpcValueName, int lpReserved, uint lpType, StringBuilder lpData, uint lpcbData);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern uint RegEnumKeyEx(IntPtr hKey, uint dwIndex, StringBuilder lpValueName,
            ref uint lpcValueName, int lpReserved, uint lpType, StringBuilder lpData, uint lpcbData);
        /// <summary>
        /// Only the sub key and value counts are asked for; the other outputs are null pointers and
        /// are skipped.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
	    public static extern int RegQueryInfoKey(IntPtr hKey, IntPtr lpClass, IntPtr lpcClass, int lpReserved, ref uint lpcSubKeys,
               IntPtr lpcMaxSubKeyLen, IntPtr lpcMaxClassLen, ref uint lpcValues, IntPtr lpcMaxValueNameLen, 
               IntPtr lpcMaxValueLen, IntPtr lpcbSecurityDescriptor, IntPtr lpftLastWriteTime);

        [DllImport("advapi32.dll", SetLastError= true)]
	    public static extern int RegDeleteKey(IntPtr hKey, string lpSubKey);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegDeleteKeyValue(IntPtr hKey, string lpSubKey, string lpValueName);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegDeleteTree(IntPtr hKey, string lpSubKey);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegDeleteValue(IntPtr hKey, string lpValueName);

        /// <summary>
        /// Declared as a class so it marshals as a pointer, matching the parameter of
        /// RegCreateKeyEx.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public int bInheritHandle;
        }
        /// <summary>
        /// Returns the handle as UIntPtr, which the UIntPtr overload of RegCloseKey closes.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegCreateKeyEx(UIntPtr hKey, string lpSubKey, int Reserved, string lpClass, RegOption dwOptions, RegSAM samDesired, SECURITY_ATTRIBUTES lpSecurityAttributes, out UIntPtr phkResult, out RegResult lpdwDisposition);

        // Returns true if the specified key can be opened in the requested registry view
        public static bool RegKeyExists64(UIntPtr inHive, string inKeyName, RegSAM in32or64key)
        {
            // Initialise the value of the pointer
            IntPtr HKEY = IntPtr.Zero;

            // Read is added to the caller's view bit. With no view bit, the view native to this
            // process is opened.
            in32or64key = RegSAM.Read | in32or64key;
            bool bResult = true;

            try
            {
                // Make the API call							 
                int regOpen = (int)RegOpenKeyEx(inHive, inKeyName, 0, (int)RegSAM.QueryValue|(int)in32or64key, out HKEY);
                // Any nonzero code counts as absent, so a key that exists but is denied also gives
                // false.
                if (regOpen != 0)
                {
                    bResult = false;
                }
            }
            catch (Exception) // We want the entire exception event to be swallowed 
            {
                // Any exception reads as absent, not as an error.
                bResult = false;
            }
            finally
            {
                // Really shouldn't need to close this if it hasn't been created
                if (HKEY != IntPtr.Zero)
                {
                    // Make sure the handle is closed, otherwise we will have a resource leak
                    RegCloseKey(HKEY);
                }
            }

            return bResult;
        }

        /// <summary>
        /// Creates inKey and any missing parents, always in the 64-bit view. True when it exists
        /// afterwards, including when it already did. The handle is closed at once.
        /// </summary>
        public static bool RegCreateKeyEx64(UIntPtr inHive, string inKey)
        {
            UIntPtr hKey = UIntPtr.Zero;
            bool bResult = true;

            try
            {
                RegResult result;
                SECURITY_ATTRIBUTES SAttr = new SECURITY_ATTRIBUTES();

                // Write access is enough to create; no value is read through this handle.
                if (RegCreateKeyEx(inHive, inKey, 0, string.Empty, RegOption.NonVolatile, RegSAM.WOW64_64Key | RegSAM.Write, SAttr, out hKey, out result) != 0)
                {
                    bResult = false;                  
                }
            }
            catch (Exception)
            {
                bResult = false;
            }
            finally
            {
                if (hKey != UIntPtr.Zero)
                {
                    RegCloseKey(hKey);
                }
            }
            return bResult;
        }

        public static string GetRegValue64(this RegistryKey inKey, string inPropertyName)
        {
            // ToString gives the full path. HKEY_LOCAL_MACHINE\SOFTWARE\A splits into the hive
            // HKEY_LOCAL_MACHINE and the key SOFTWARE\A.
            string strRoot = inKey.ToString();
            string Hive = strRoot.Split('\\')[0];
            // A root key with no backslash gives IndexOf -1, so the whole name is kept as the key
            // name.
            string strKeyName = strRoot.Substring(strRoot.IndexOf('\\') + 1); 

            // Hive names other than the three long forms map to a zero handle.
            return GetRegValue64(GetRegHiveFromString(Hive), strKeyName, inPropertyName);
        }

        // Reads the specified value from the specified key
        public static string GetRegValue64(UIntPtr inHive, string inKeyName, string inPropertyName)
        {
            string strResult = null;

            // Initialise the value of the pointer
            IntPtr HKEY = IntPtr.Zero;
            // Always the 64-bit view; the overload taking a RegSAM can pick the 32-bit one.
            RegSAM in64bitKey = RegSAM.WOW64_64Key | RegSAM.Read;

            try
            {
                //Open registry and return HKEY
                int regOpen = (int)RegOpenKeyEx(inHive, inKeyName, 0, (int)RegSAM.QueryValue|(int)in64bitKey, out HKEY);
                if (regOpen != 0)
                {
                    // null, not empty, marks a missing key, unlike RegistryUtilEx, which reads
                    // absent values as empty.
                    return strResult; //null - key open was unsucessfull
                }

                // Initialise variables
                uint lpType = 0;
                // A value over 1024 bytes, terminator included, makes the query fail and reads as
                // null.
                uint lpcbData = (uint)1024;
                // Create a string builder to receive the value
                StringBuilder lpData = new StringBuilder((int)lpcbData);

                // Make the API call							 
                if (RegQueryValueEx(HKEY, inPropertyName, 0, ref lpType, lpData, ref lpcbData) != 0 ||
                    (lpType != (uint)ValueTypes.REG_SZ && lpType != (uint)ValueTypes.REG_EXPAND_SZ))
                {
                    // Only REG_SZ and REG_EXPAND_SZ are returned. An expandable string comes back
                    // unexpanded.
                    return strResult; //null - no such string value
                }
                // Return string to the caller 
                strResult = lpData.ToString();

            }
            finally
            {
                // finally also runs on the early returns above, so the handle is closed on every
                // path that opened it.
                if (HKEY != IntPtr.Zero)
                {
                    // Make sure the handle is closed, otherwise we will have a resource leak
                    RegCloseKey(HKEY);
                }
            }

            return strResult;
        }

        // Reads the specified value from the specified key
        public static string GetRegValue64(UIntPtr inHive, string inKeyName, string inPropertyName, RegSAM in32or64key)
        {
            string strResult = null;

            // Initialise the value of the pointer
            IntPtr HKEY = IntPtr.Zero;

            // The caller passes only the view bit, WOW64_32Key or WOW64_64Key; Read is added here.
            in32or64key = RegSAM.Read | in32or64key;

            try
            {
                //Open registry and return HKEY
                int regOpen = (int)RegOpenKeyEx(inHive, inKeyName, 0, (int)RegSAM.QueryValue|(int)in32or64key, out HKEY);
                if (regOpen != 0)
                {
                    return strResult; //null - key open was unsucessfull
                }

                // Initialise variables
                uint lpType = 0;
                // Same 1024-byte limit as the overload above.
                uint lpcbData = (uint)1024;
                // Create a string builder to receive the value
                StringBuilder lpData = new StringBuilder((int)lpcbData);

                // Make the API call							 
                if (RegQueryValueEx(HKEY, inPropertyName, 0, ref lpType, lpData, ref lpcbData) != 0 ||
                    (lpType != (uint)ValueTypes.REG_SZ && lpType != (uint)ValueTypes.REG_EXPAND_SZ))
                {
                    return strResult; //null - no such string value
                }
                // Return string to the caller 
                strResult = lpData.ToString();

            }
            finally
            {
                if (HKEY != IntPtr.Zero)
                {
                    // Make sure the handle is closed, otherwise we will have a resource leak
                    RegCloseKey(HKEY);
                }
            }

            return strResult;
        }

        public static string GetRegValue32(this RegistryKey inKey, string inPropertyName)
        {
            string strRoot = inKey.ToString();
            string Hive = strRoot.Split('\\')[0];
            string strKeyName = strRoot.Substring(strRoot.IndexOf('\\') + 1); 

            // Same path split as GetRegValue64 on a key, but read from the 32-bit view.
            return GetRegValue64(GetRegHiveFromString(Hive), strKeyName, inPropertyName, RegSAM.WOW64_32Key);
        }

        // Writes the specified value to the specified key
        public static int SetRegKeyValue64(UIntPtr inHive, string inKeyName, string lpValueName, ValueTypes dwType, object cbData)
        {
            // Initialise the value of the pointer
            IntPtr HKEY = IntPtr.Zero;
            // RegOpenKeyEx does not create, so the key must already exist or -1 is returned.
            RegSAM key64 = RegSAM.WOW64_64Key | RegSAM.Write;

            try
            {
                //Open registry and return HKEY
                int regOpen = (int)RegOpenKeyEx(inHive, inKeyName, 0, (int)key64, out HKEY);
                if (regOpen != 0)
                {
                    return -1; // key open was unsucessfull
                }

                uint lpType = (uint)dwType;
                StringBuilder lpData = new StringBuilder((int)1024);
                // Append(object) stores the value's text. An int 5 is written as the text "5",
                // whatever dwType says.
                lpData = lpData.Append(cbData);
                // Length plus one adds the terminator, one byte per character through the ANSI
                // call.
                uint lpcbData = (uint)lpData.Length + 1;

                // The write's own result is not passed on; 0 below means only that the key opened.
                RegSetValueEx(HKEY, lpValueName, 0, lpType, lpData, lpcbData);
            }
            finally
            {
                if (HKEY != IntPtr.Zero)
                {
                    // Make sure the handle is closed, otherwise we will have a resource leak
                    RegCloseKey(HKEY);
                }
            }
            return 0;
        }

        // Writes the specified value to the specified key
        public static int SetRegKeyValue64(UIntPtr inHive, string inKeyName, RegSAM in32or64key, string lpValueName, ValueTypes dwType, string value)
        {
            // Initialise the value of the pointer
            IntPtr HKEY = IntPtr.Zero;

            // in32or64key is the whole access mask here, since Write is not added. The caller must
            // include SetValue as well as the view bit.
            try
            {
                //Open registry and return HKEY
                int regOpen = (int)RegOpenKeyEx(inHive, inKeyName, 0, (int)in32or64key, out HKEY);
                if (regOpen != 0)
                {
                    return -1; // key open was unsucessfull
                }

                uint lpType = (uint)dwType;

                StringBuilder lpData = new StringBuilder((int)1024);
                lpData = lpData.Append(value);

                uint lpcbData = (uint)lpData.Length + 1;

                RegSetValueEx(HKEY, lpValueName, 0, lpType, lpData, lpcbData);
            }
            finally
            {
                if (HKEY != IntPtr.Zero)
                {
                    // Make sure the handle is closed, otherwise we will have a resource leak
                    RegCloseKey(HKEY);
                }
            }
            return 0;
        }

        /// <summary>
        /// Deletes the last key of inSubKey in the 64-bit view. Returns 0 on success, and -1 when
        /// the parent cannot be opened or the delete fails.
        /// </summary>
        public static int DeleteRegKey(UIntPtr inHive, string inSubKey)
        {
            IntPtr HKEY = IntPtr.Zero;
            RegSAM key64 = RegSAM.WOW64_64Key | RegSAM.Write;

            // To Allow access to edit keys in the 32-Bit Registry View from 64-Bit Applications requires that we pass the
            // KEY_WOW64_32KEY (0x0200) constant along with the KEYisSET_VALUE (0x0002) constant as the samDesired value in
            // the RegOpenKeyEx() call.To Allow access to edit keys in the 64-Bit Registry View from 32-Bit Applications requires that we pass the
            // KEY_WOW64_64KEY (0x0100) constant along with the KEYisSET_VALUE (0x0002) constant as the samDesired value in
            // the RegOpenKeyEx() call.

            try
            {
                // Makes sure that we pass any registry SubKey names into this method that continue on from the parent subkey for the provided Hive
                // e.g we can pass SOFTWARE\Microsoft if we intend to switch the hive from local_machine to current user or vice versa.
                string[] createKeyString = inSubKey.Trim('\\').Split('\\');
                // SOFTWARE\A\B opens SOFTWARE\A\ and deletes B. A path with no backslash leaves
                // the parent empty, so the hive itself is opened.
                string subKey = string.Empty;
                for (int i = 0; i < createKeyString.Length - 1; i++)
                {
                    subKey = subKey + createKeyString[i] + "\\";
                }

                // Split always yields at least one element, so this index is in range.
                string delKeyString = createKeyString[createKeyString.Length - 1];

                //Open the registry Hive.
                int regOpen = (int)RegOpenKeyEx(inHive, subKey, 0, (int)key64, out HKEY);
                if (regOpen != 0)
                {
                    return -1; // Open key operation was unsucessfull.
                }

                // RegDeleteKey removes only a key with no sub keys; one that has them gives -1.
                // DeleteRegTree removes those.
                if (RegDeleteKey(HKEY, delKeyString) != 0)
                {
                    return -1; // Delete operation was unsucessfull.
                }
            }
            finally
            {
                if (HKEY != IntPtr.Zero)
                {
                    RegCloseKey(HKEY);
                }
            }
            return 0;
        }

        /// <summary>
        /// Parent and name come apart here, so no path is split.
        /// </summary>
        public static int DeleteRegKey(UIntPtr inHive, string inSubKey, string inSubKeyName)
        {
            // Initialise the value of the pointer
            IntPtr HKEY = IntPtr.Zero;
            // By Default we Dealing with keys on the 64-bit machine here rather than Registry redirected keys
            RegSAM key64 = RegSAM.WOW64_64Key | RegSAM.Write;

            // To Allow access to edit keys in the 32-Bit Registry View from 64-Bit Applications requires that we pass the
            // KEY_WOW64_32KEY (0x0200) constant along with the KEYisSET_VALUE (0x0002) constant as the samDesired value in
            // the RegOpenKeyEx() call.To Allow access to edit keys in the 64-Bit Registry View from 32-Bit Applications requires that we pass the
            // KEY_WOW64_64KEY (0x0100) constant along with the KEYisSET_VALUE (0x0002) constant as the samDesired value in
            // the RegOpenKeyEx() call.

            try
            {
                //Open the registry Hive.
                int regOpen = (int)RegOpenKeyEx(inHive, inSubKey, 0, (int)key64, out HKEY);
                if (regOpen != 0)
                {
                    return -1; // Open key operation was unsucessfull.
                }

                if (RegDeleteKey(HKEY, inSubKeyName) != 0)
                {
                    return -1; // Delete operation was unsucessfull.
                }

            }
            finally
            {
                if (HKEY != IntPtr.Zero)
                {
                    // Make sure the handle is closed, otherwise we will have a resource leak
                    RegCloseKey(HKEY);
                }
            }
            return 0;
        }

        /// <summary>
        /// The last path part goes to RegDeleteKeyValue as a sub key of the opened parent.
        /// SOFTWARE\A\B with value V opens SOFTWARE\A\ and deletes V under B.
        /// </summary>
        public static int DeleteKeyValue(UIntPtr inHive, string inSubKey, string lpValueName)
        {
            // Initialise the value of the pointer
            IntPtr HKEY = IntPtr.Zero;
            // By Default we Dealing with keys on the 64-bit machine here rather than Registry redirected keys
            RegSAM key64 = RegSAM.WOW64_64Key | RegSAM.Write;

            // To Allow access to edit keys in the 32-Bit Registry View from 64-Bit Applications requires that we pass the
            // KEY_WOW64_32KEY (0x0200) constant along with the KEYisSET_VALUE (0x0002) constant as the samDesired value in
            // the RegOpenKeyEx() call.To Allow access to edit keys in the 64-Bit Registry View from 32-Bit Applications requires that we pass the
            // KEY_WOW64_64KEY (0x0100) constant along with the KEYisSET_VALUE (0x0002) constant as the samDesired value in
            // the RegOpenKeyEx() call.

            try
            {
                string[] createKeyString = inSubKey.Trim('\\').Split('\\');
                string subKey = string.Empty;
                for (int i = 0; i < createKeyString.Length - 1; i++)
                {
                    subKey = subKey + createKeyString[i] + "\\";
                }

                // The value is deleted under the full path, not from the parent that is opened.
                string delKeyString = createKeyString[createKeyString.Length - 1];

                //Open the registry Hive.
                int regOpen = (int)RegOpenKeyEx(inHive, subKey, 0, (int)key64, out HKEY);
                if (regOpen != 0)
                {
                    return -1; // Open key operation was unsucessfull.
                }

                if (RegDeleteKeyValue(HKEY, delKeyString, lpValueName) != 0)
                {
                    return -1; // Delete operation was unsucessfull.
                }

            }
            finally
            {
                if (HKEY != IntPtr.Zero)
                {
                    // Make sure the handle is closed, otherwise we will have a resource leak
                    RegCloseKey(HKEY);
                }
            }
            return 0;
        }

        /// <summary>
        /// Same as the overload above with parent and sub key given apart. A null inSubKey deletes
        /// the value from inRootKey itself.
        /// </summary>
        public static int DeleteKeyValue(UIntPtr inHive, string inRootKey, string inSubKey, string lpValueName)
        {
            // Initialise the value of the pointer
            IntPtr HKEY = IntPtr.Zero;
            // By Default we Dealing with keys on the 64-bit machine here rather than Registry redirected keys
            RegSAM key64 = RegSAM.WOW64_64Key | RegSAM.Write;

            // To Allow access to edit keys in the 32-Bit Registry View from 64-Bit Applications requires that we pass the
            // KEY_WOW64_32KEY (0x0200) constant along with the KEYisSET_VALUE (0x0002) constant as the samDesired value in
            // the RegOpenKeyEx() call.To Allow access to edit keys in the 64-Bit Registry View from 32-Bit Applications requires that we pass the
            // KEY_WOW64_64KEY (0x0100) constant along with the KEYisSET_VALUE (0x0002) constant as the samDesired value in
            // the RegOpenKeyEx() call.

            try
            {
                //Open the registry Hive.
                int regOpen = (int)RegOpenKeyEx(inHive, inRootKey, 0, (int)key64, out HKEY);
                if (regOpen != 0)
                {
                    return -1; // Open key operation was unsucessfull.
                }

                if (RegDeleteKeyValue(HKEY, inSubKey, lpValueName) != 0)
                {
                    return -1; // Delete operation was unsucessfull.
                }
            }
            finally
            {
                if (HKEY != IntPtr.Zero)
                {
                    // Make sure the handle is closed, otherwise we will have a resource leak
                    RegCloseKey(HKEY);
                }
            }
            return 0;
        }

        // Delete Registry Value
        public static int DeleteRegValue(UIntPtr inHive, string inSubKey, string lpValueName)
        {
            // Initialise the value of the pointer
            IntPtr HKEY = IntPtr.Zero;
            // By Default we Dealing with keys on the 64-bit machine here rather than Registry redirected keys
            RegSAM key64 = RegSAM.WOW64_64Key | RegSAM.Write;

            // To Allow access to edit keys in the 32-Bit Registry View from 64-Bit Applications requires that we pass the
            // KEY_WOW64_32KEY (0x0200) constant along with the KEYisSET_VALUE (0x0002) constant as the samDesired value in
            // the RegOpenKeyEx() call.To Allow access to edit keys in the 64-Bit Registry View from 32-Bit Applications requires that we pass the
            // KEY_WOW64_64KEY (0x0100) constant along with the KEYisSET_VALUE (0x0002) constant as the samDesired value in
            // the RegOpenKeyEx() call.

            try
            {
                //Open the registry Hive.
                int regOpen = (int)RegOpenKeyEx(inHive, inSubKey, 0, (int)key64, out HKEY);
                if (regOpen != 0)
                {
                    return -1; // Open key operation was unsucessfull.
                }
                // Deletes from the opened key itself; a missing value gives -1.
                if (RegDeleteValue(HKEY, lpValueName) != 0)
                {
                    return -1; // Delete operation was unsucessfull.
                }
            }
            finally
            {
                if (HKEY != IntPtr.Zero)
                {
                    // Make sure the handle is closed, otherwise we will have a resource leak
                    RegCloseKey(HKEY);
                }
            }
            return 0;
        }

        // Deletes the specified key together with all of its subkeys and values
        public static int DeleteRegTree(UIntPtr inHive, string inSubKey)
        {
            IntPtr HKEY = IntPtr.Zero;
            // AllAccess is asked because RegDeleteTree needs delete, enumerate and query rights on
            // the parent, which Write lacks.
            RegSAM key64 = RegSAM.WOW64_64Key | RegSAM.AllAccess; 
            // To Allow access to edit keys in the 32-Bit Registry View from 64-Bit Applications requires that we pass the
            // KEY_WOW64_32KEY (0x0200) constant along with the KEYisSET_VALUE (0x0002) constant as the samDesired value in
            // the RegOpenKeyEx() call.To Allow access to edit keys in the 64-Bit Registry View from 32-Bit Applications requires that we pass the
            // KEY_WOW64_64KEY (0x0100) constant along with the KEYisSET_VALUE (0x0002) constant as the samDesired value in
            // the RegOpenKeyEx() call.
            try
            {
                string[] createKeyString = inSubKey.Trim('\\').Split('\\');
                string subKey = string.Empty;
                for (int i = 0; i < createKeyString.Length - 1; i++)
                {
                    subKey = subKey + createKeyString[i] + "\\";
                }

                string delKeyString = createKeyString[createKeyString.Length - 1];

                //Open the registry Hive.
                int regOpen = (int)RegOpenKeyEx(inHive, subKey, 0, (int)key64, out HKEY);
                if (regOpen != 0)
                {
                    return -1;
                }

                // Unlike RegDeleteKey, this removes the key with all its sub keys and values.
                if (RegDeleteTree(HKEY, delKeyString) != 0)
                {
                    return -1; // Delete operation was unsucessfull.
                }
            }
            finally
            {
                if (HKEY != IntPtr.Zero)
                {
                    RegCloseKey(HKEY);
                }
            }
            return 0;
        }

        /// <summary>
        /// Knows only the three long hive names that RegistryKey.ToString produces. Anything else,
        /// HKEY_USERS included, gives a zero handle.
        /// </summary>
        private static UIntPtr GetRegHiveFromString(string inString)
        {
            if (inString == "HKEY_LOCAL_MACHINE")
                return HKEY_LOCAL_MACHINE;
            else if (inString == "HKEY_CURRENT_USER")
                return HKEY_CURRENT_USER;
            else if (inString == "HKEY_CLASSES_ROOT")
                return HKEY_CLASSES_ROOT;
            else
                return UIntPtr.Zero;
        }

        // Enumerates value names for the specified registry key
        public static string[] GetRegEnumValue(UIntPtr inHive, string inKeyName)
        {

            // By Default we Dealing with keys on the 64-bit machine here rather than Registry redirected keys
            RegSAM key64 = RegSAM.WOW64_64Key | RegSAM.Read; 

            // Initialise the value of the pointer
            IntPtr HKEY = IntPtr.Zero;
            ArrayList arrList = new ArrayList();

            try
            {
                //Open registry and return HKEY
                int regOpen = (int)RegOpenKeyEx(inHive, inKeyName, 0, (int)RegSAM.QueryValue | (int)key64, out HKEY);
                if (regOpen != 0)
                {
                    // null, not an empty array, when the key cannot be opened; callers must check
                    // before use.
                    return null; //key open was unsucessfull
                }

                uint cbData = (uint)1024;
                uint cValueName = 0;
                uint cSubKeys = 0;

                // Only the value count is used. The call's result is not checked, so on failure
                // the count stays 0 and the list is empty.
                RegQueryInfoKey(HKEY, IntPtr.Zero, IntPtr.Zero, 0, ref cSubKeys,
                        IntPtr.Zero, IntPtr.Zero, ref cValueName, IntPtr.Zero,
                        IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);

                for (uint i = 0; i < cValueName; i++)
                {
                    StringBuilder lpData = new StringBuilder((int)1024);
                    // cbData is reset each pass because the call overwrites it with the name
                    // length. The buffer holds names of up to 1023 characters plus the terminator.
                    cbData = (uint)1024;
                    uint reg_ret = RegEnumValue(HKEY, i, lpData, ref cbData, 0, 0, null, 0);
                    // A name is added for every index, whatever reg_ret says.
                    arrList.Add(lpData.ToString());
                }
            }
            finally
            {
                if (HKEY != IntPtr.Zero)
                {
                    // Make sure the handle is closed, otherwise we will have a resource leak
                    RegCloseKey(HKEY);
                }

            }

            // An empty array means the key opened but has no values.
            return (string[])arrList.ToArray(typeof(string));

        }

        // Enumerates subkey names for the specified registry key
        public static string[] GetRegEnumKeyEx(UIntPtr inHive, string inKeyName)
        {

            // By Default we Dealing with keys on the 64-bit machine here rather than Registry redirected keys
            RegSAM key64 = RegSAM.WOW64_64Key | RegSAM.Read; 

            // Initialise the value of the pointer
            IntPtr HKEY = IntPtr.Zero;
            ArrayList arrList = new ArrayList();

            try
            {
                //Open registry and return HKEY
                // Make the API call							 
                int regOpen = (int)RegOpenKeyEx(inHive, inKeyName, 0, (int)RegSAM.QueryValue | (int)key64, out HKEY);
                if (regOpen != 0)
                {
                    return null; //key open was unsucessfull
                }

                uint cbData = (uint)1024;
                uint cValueName = 0;
                uint cSubKeys = 0;

                RegQueryInfoKey(HKEY, IntPtr.Zero, IntPtr.Zero, 0, ref cSubKeys,
                        IntPtr.Zero, IntPtr.Zero, ref cValueName, IntPtr.Zero,
                        IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);

                // Same as GetRegEnumValue, but over the sub key count.
                for (uint i = 0; i < cSubKeys; i++)
                {
                    StringBuilder lpData = new StringBuilder((int)1024);
                    cbData = (uint)1024;
                    uint reg_ret = RegEnumKeyEx(HKEY, i, lpData, ref cbData, 0, 0, null, 0);
                    arrList.Add(lpData.ToString());
                }
            }
            finally
            {
                if (HKEY != IntPtr.Zero)
                {
                    // Make sure the handle is closed, otherwise we will have a resource leak
                    RegCloseKey(HKEY);
                }
            }

            return (string[])arrList.ToArray(typeof(string));

        }

        // Overloaded SetRegKeyValue64 function
        public static int SetRegKeyValue64(UIntPtr inHive, string inKey, string lpValueName, object value, RegistryValueKind valueKind)
        {
            // value must not be null. GetType runs before the try, so the exception reaches the
            // caller and no key is opened.
            Type type = value.GetType();
            RegSAM key64 = RegSAM.WOW64_64Key | RegSAM.Write;

            IntPtr HKEY = IntPtr.Zero;

            try
            {
                //Open registry and return HKEY
                int regOpen = (int)RegOpenKeyEx(inHive, inKey, 0, (int)key64, out HKEY);
                if (regOpen != 0)
                {
                    return -1; // key open was unsucessfull
                }

                // The kind must match the runtime type exactly. A DWord needs an int, so a long or
                // uint throws below and returns -1.
                if (valueKind == RegistryValueKind.DWord && type == typeof(System.Int32))
                {
                    int data = (int)value;
                    // 4 is the byte size of a DWORD.
                    RegSetValueEx(HKEY, lpValueName, System.IntPtr.Zero, RegistryValueKind.DWord, ref data, 4);
                }
                else if (valueKind == RegistryValueKind.Binary && type == typeof(byte[]))
                {
                    byte[] data = (byte[])value;
                    RegSetValueEx(HKEY, lpValueName, System.IntPtr.Zero, RegistryValueKind.Binary, data, data.Length);
                }
                else if (valueKind == RegistryValueKind.MultiString && type == typeof(string[]))
                {
                    string[] data = (string[])value;

                    StringBuilder sb = new StringBuilder();
                    foreach (string s in data)
                    {
                        sb.Append(s);
                        sb.Append('\x0');
                    }
                    // Each string ends with a null, and one more null ends the list. {"a","b"}
                    // becomes a\0b\0\0: 5 chars, 10 bytes in UTF-16.
                    sb.Append('\x0');
                    byte[] rawdata = System.Text.Encoding.Unicode.GetBytes(sb.ToString());
                    RegSetValueEx(HKEY, lpValueName, System.IntPtr.Zero, RegistryValueKind.MultiString, rawdata, rawdata.Length);
                }
                else if
                (
                   (
                       valueKind == RegistryValueKind.String ||
                       valueKind == RegistryValueKind.ExpandString
                   ) && type == typeof(string)
               )
                {
                    // chars are two bytes in length
                    int charsize = System.Runtime.InteropServices.Marshal.SystemDefaultCharSize;
                    // str is always null terminated
                    string str = String.Format("{0}{1}", value, '\0');
                    // str.Length includes the added terminator. "ab" gives 3 chars, times charsize
                    // 2, so 6 bytes.
                    RegSetValueEx(HKEY, lpValueName, System.IntPtr.Zero, valueKind, str, str.Length * charsize);
                }
                else if (type.IsArray)
                {
                    // Also reached for string[] or byte[] paired with a kind that does not match.
                    throw new ArgumentException("Only string and byte arrays can written as registry values");
                }
                else
                {
                    throw new ArgumentException("Type does not match the valueKind");
                }
            }
            catch (Exception e)
            {
                // Exceptions go only to the debug output, not the logger, and become -1. The
                // handle is still closed in finally.
                System.Diagnostics.Debug.WriteLine("SetRegKeyValue64 returns " + e.Message + "", "RegistryWow6432: Save Setup Exception");
                return -1;
            }
            finally
            {
                if (HKEY != IntPtr.Zero)
                {
                    // Make sure the handle is closed, otherwise we will have a resource leak
                    RegCloseKey(HKEY);

                }
            } // try

            return 0;
        }

        /// <summary>
        /// Values are the native REG_* type codes. The little-endian names are aliases of REG_DWORD
        /// and REG_QWORD.
        /// </summary>
        [Flags]
        public enum ValueTypes
        {
            REG_NONE = 0, 
            REG_SZ = 1 ,	 
            REG_EXPAND_SZ = 2 , 
            REG_BINARY = 3 , 
            REG_DWORD = 4 ,
            REG_DWORD_LITTLE_ENDIAN = 4 , 
            REG_DWORD_BIG_ENDIAN = 5 , 
            REG_LINK = 6 , 
            REG_MULTI_SZ = 7 ,
            REG_RESOURCE_LIST = 8 , 
            REG_FULL_RESOURCE_DESCRIPTOR = 9 , 
            REG_RESOURCE_REQUIREMENTS_LIST = 10 ,
            REG_QWORD = 11 , 
            REG_QWORD_LITTLE_ENDIAN = 11 
        }
	}
}
