using Microsoft.Win32;

namespace YouTubeDownloader
{
    /// <summary>
    /// Reads and writes the program's string values under HKEY_CURRENT_USER\ + MainWindow.REG_KEY.
    /// </summary>
    public static class RegControl
    {
        /// <summary>
        /// Returns null when the key or the value does not exist yet.
        /// </summary>
        public static string readValue(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(MainWindow.REG_KEY))
            {
                return key == null ? null : key.GetValue(name) as string;
            }
        }

        public static void setValue(string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(MainWindow.REG_KEY))
            {
                key.SetValue(name, value);
            }
        }
    }
}
