// Stand-in: the device state that the phone's stand-ins read. Not the phone's code.
using System;
using System.Globalization;
using System.IO;

namespace Microsoft.WindowsMobile
{
    /// <summary>
    /// The device state: a text file of name=value lines, named by DEVICE_STATE (default
    /// stubs/device.txt), read afresh at each query so that a tester can edit it while the program
    /// runs. A missing name means the device has none.
    /// </summary>
    internal static class DeviceState
    {
        public static string Get(string name)
        {
            foreach (string line in Lines())
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(eq + 1).Trim();
                }
            }
            return null;
        }

        public static int GetInt(string name)
        {
            int value;
            return int.TryParse(Get(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>
        /// True when any name starts with the prefix.
        /// </summary>
        public static bool Holds(string prefix)
        {
            foreach (string line in Lines())
            {
                if (line.Trim().StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the lines, sharing the file for writing, so that a writer in this process, such as
        /// a test, may write it meanwhile.
        /// </summary>
        private static string[] Lines()
        {
            try
            {
                string path = Environment.GetEnvironmentVariable("DEVICE_STATE") ?? "stubs/device.txt";
                using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return reader.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                }
            }
            catch (IOException)
            {
                return new string[0];
            }
        }
    }
}
