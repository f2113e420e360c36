using System;
using System.IO;
using Microsoft.Win32;

namespace BravaRen
{
    /// <summary>
    /// The desktop shortcut the installer makes and the startup entry the window keeps.
    /// </summary>
    internal static class Shortcuts
    {
        const string Name = "renbevan";
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static bool OnDesktop() =>
            File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Name + ".lnk"))
            || File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), Name + ".lnk"));

        public static bool AtStartup()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    return key?.GetValue(Name) != null;
                }
            }
            catch
            {
                return false;
            }
        }

        public static void SetStartup(bool on, string exe)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on) key.SetValue(Name, "\"" + exe + "\"");
                else key.DeleteValue(Name, false);
            }
        }
    }
}
