using Microsoft.Win32;

namespace pbxstart
{
    /// <summary>
    /// Start with Windows through the current user's Run key.
    /// </summary>
    public static class AutoRun
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static bool IsAutoRun(string name, string path)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                // A missing key or value gives false. Otherwise the stored path must match
                // exactly, case included.
                return key != null && path.Equals(key.GetValue(name) as string);
            }
        }

        public static void RunWhenStart(bool on, string name, string path)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on)
                {
                    key.SetValue(name, path);
                }
                else
                {
                    // Passing false means a missing value is not an error.
                    key.DeleteValue(name, false);
                }
            }
        }
    }
}
