using System;
using System.Text;

namespace SunscapeLib
{
    /// <summary>
    /// Reads values from the device's registry.
    /// </summary>
    public static class Registry
    {
        private const int REG_SZ = 1;
        private const int REG_DWORD = 4;

        /// <summary>
        /// The HKEY_CURRENT_USER root.
        /// </summary>
        public static readonly UIntPtr HKCU = new UIntPtr(0x80000001u);

        /// <summary>
        /// True when the key can be opened.
        /// </summary>
        public static bool KeyExists(UIntPtr root, string key)
        {
            UIntPtr hKey;
            if (NativeMethods.RegOpenKeyEx(root, key, 0, 0, out hKey) != 0)
            {
                return false;
            }
            NativeMethods.RegCloseKey(hKey);
            return true;
        }

        /// <summary>
        /// Reads a DWORD value into value. A missing key or value, or one of another type, leaves
        /// value as it was and gives false.
        /// </summary>
        public static bool GetDWORDValue(UIntPtr root, string key, string valueName, ref uint value)
        {
            byte[] data = Query(root, key, valueName, REG_DWORD);
            if (data == null || data.Length < 4)
            {
                return false;
            }
            value = BitConverter.ToUInt32(data, 0);
            return true;
        }

        /// <summary>
        /// Reads a string value into value, with the same rules as GetDWORDValue.
        /// </summary>
        public static bool GetStringValue(UIntPtr root, string key, string valueName, ref string value)
        {
            byte[] data = Query(root, key, valueName, REG_SZ);
            if (data == null)
            {
                return false;
            }
            value = Encoding.Unicode.GetString(data).TrimEnd('\0');
            return true;
        }

        /// <summary>
        /// The value's data when it exists and has the type asked for, else null.
        /// </summary>
        private static byte[] Query(UIntPtr root, string key, string valueName, int type)
        {
            UIntPtr hKey;
            if (NativeMethods.RegOpenKeyEx(root, key, 0, 0, out hKey) != 0)
            {
                return null;
            }
            try
            {
                int foundType;
                int size = 0;
                // The first call gives the size, the second the data.
                NativeMethods.RegQueryValueEx(hKey, valueName, IntPtr.Zero, out foundType, null, ref size);
                var data = new byte[size];
                if (NativeMethods.RegQueryValueEx(hKey, valueName, IntPtr.Zero, out foundType, data, ref size) != 0 ||
                    foundType != type)
                {
                    return null;
                }
                return data;
            }
            finally
            {
                NativeMethods.RegCloseKey(hKey);
            }
        }
    }
}
