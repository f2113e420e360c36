// Stands in for renbevan's Inno Setup installer, which is built elsewhere and
// not to be had here. It does what BravaRen expects of that installer: copies
// its one payload file (itself, as renbevan.exe), writes the uninstall key,
// keeps the desktop shortcut and logs in Inno Setup's words.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace BravaRen
{
    internal static class Program
    {
        // The AppId of the real installer's script, as Engine.AppId has it.
        const string AppId = "6b1e2f0a-3c4d-4e8f-9a51-7d2c0b9e4f13";

        static int Main(string[] args)
        {
            string self = Assembly.GetExecutingAssembly().Location;

            // Started as the installed app (the done page's Open): nothing to do.
            if (Path.GetFileName(self).Equals("renbevan.exe", StringComparison.OrdinalIgnoreCase))
                return 0;

            // Inno's /NAME=value switches; the others are ignored.
            string Arg(string name) => args
                .Where(a => a.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Substring(name.Length + 1).Trim('"'))
                .LastOrDefault();

            string logPath = Arg("/LOG");
            string dir = Arg("/DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "renbevan");
            string icon = Arg("/DESKTOPICON");

            using (var log = logPath == null ? StreamWriter.Null : new StreamWriter(logPath) { AutoFlush = true })
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    string exe = Path.Combine(dir, "renbevan.exe");
                    log.WriteLine("Dest filename: " + exe);
                    File.Copy(self, exe, true);

                    using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (var key = machine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + AppId + "_is1"))
                    {
                        key.SetValue("DisplayVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                        key.SetValue("InstallLocation", dir);
                    }

                    string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "renbevan.lnk");
                    if (icon == "1")
                    {
                        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                        var link = shell.CreateShortcut(lnk);
                        link.TargetPath = exe;
                        link.Save();
                    }
                    else if (icon == "0")
                    {
                        File.Delete(lnk);
                    }

                    log.WriteLine("-- Run entry --");
                    log.WriteLine("Installation process succeeded.");
                    return 0;
                }
                catch (Exception ex)
                {
                    // A file in use says "being used by another process": BravaRen reads it as busy.
                    log.WriteLine(ex.Message);
                    return 1;
                }
            }
        }
    }
}
