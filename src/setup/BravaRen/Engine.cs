/*
 * Carries an installer executable as a manifest resource and drives it. Prepare copies it to a
 * random temp folder on a background task. StartAsync waits for that copy and launches it with a
 * fixed silent command line that writes a log. Read, Classify and VpnWasOn scan that log while the
 * installer runs or after it ends, and Cleanup keeps a copy of the log and removes the folder.
 * LogPath is set only by StartAsync, so the log readers see nothing before it. RunSilent follows
 * the same path synchronously and passes the caller's arguments through. Static helpers read
 * assembly metadata, the uninstall registry key and free disk space.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace BravaRen
{
    /// <summary>
    /// Unpacks the embedded installer to a temp folder, runs it and reads its log.
    /// </summary>
    internal sealed class Engine
    {
        /// <summary>
        /// Also forms the uninstall registry key name, with "_is1" added after it.
        /// </summary>
        public const string AppId = "6b1e2f0a-3c4d-4e8f-9a51-7d2c0b9e4f13";
        const string ResourceName = "engine.exe";

        /// <summary>
        /// Set on the background task inside Extract; it is read only after that task has finished.
        /// </summary>
        string _dir;
        /// <summary>
        /// Stays null until Prepare runs, and stays null for good when no resource is embedded;
        /// each instance extracts at most once.
        /// </summary>
        Task<string> _extract;

        /// <summary>
        /// Static, so it applies to every instance; it only changes the launch verb in StartAsync.
        /// </summary>
        public static bool NoElevate;

        public string LogPath { get; private set; }

        /// <summary>
        /// Returns the value of the first metadata attribute with that key, or null if there is
        /// none.
        /// </summary>
        static string Meta(string key) =>
            Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
                    .FirstOrDefault(a => a.Key == key)?.Value;

        /// <summary>
        /// A missing or unparsable value gives 0.0.0.
        /// </summary>
        public static Version Version =>
            Version.TryParse(Meta("EngineVersion"), out var v) ? v : new Version(0, 0, 0);

        public static int Files =>
            int.TryParse(Meta("EngineFiles"), out var n) ? n : 0;

        public static bool Embedded =>
            Assembly.GetExecutingAssembly().GetManifestResourceInfo(ResourceName) != null;

        /// <summary>
        /// Pulls the inner installer out of this exe to a temp file, off the main
        /// thread.
        /// </summary>
        public void Prepare()
        {
            // A repeated call reuses the task that is already running or done.
            if (_extract == null && Embedded)
            {
                _extract = Task.Run(Extract);
            }
        }

        string Extract()
        {
            // The first 8 hex characters of a new GUID give a folder such as "bravaren-1a2b3c4d",
            // so separate runs do not collide.
            _dir = Path.Combine(Path.GetTempPath(), "bravaren-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(_dir);
            string exe = Path.Combine(_dir, "renbevan-engine.exe");

            using (var src = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
            using (var dst = File.Create(exe))
                src.CopyTo(dst);
            return exe;
        }

        public async Task<Process> StartAsync(bool retry = false, bool? desktopIcon = null)
        {
            Prepare();
            if (_extract == null)
            {
                throw new InvalidOperationException("no engine inside");
            }

            // Any error from the copy surfaces here; awaiting on the captured context brings the
            // rest back to the caller's thread.
            string exe = await _extract.ConfigureAwait(true);
            LogPath = Path.Combine(_dir, "install.log");
            // Removing a log left by an earlier start means Read and Classify count only this
            // run's lines; if the delete fails, that is ignored.
            try { File.Delete(LogPath); } catch { }

            string line = "/SP- /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCANCEL /LOG=\"" + LogPath + "\"";
            if (retry)
            {
                line += " /RETRY=1";
            }
            if (desktopIcon.HasValue)
            {
                line += desktopIcon.Value ? " /DESKTOPICON=1" : " /DESKTOPICON=0";
            }

            // The "runas" verb needs shell execution; with NoElevate the empty verb launches the
            // installer without asking for elevation.
            return Process.Start(new ProcessStartInfo(exe, line)
            {
                UseShellExecute = true,
                Verb = NoElevate ? "" : "runas",
                WorkingDirectory = _dir
            });
        }

        string ReadLog()
        {
            // Before StartAsync, or before the installer creates the file, the readers get an
            // empty string.
            if (LogPath == null || !File.Exists(LogPath))
            {
                return "";
            }

            // Sharing write and delete lets the log be read while the installer still has it open.
            using (var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var reader = new StreamReader(stream, true))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Reads the log for why the install failed.
        /// </summary>
        public Failure Classify()
        {
            string text;
            bool Has(string s) => text.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;

            // An unreadable log is reported as Generic; Classify never returns None.
            try { text = ReadLog(); } catch { return Failure.Generic; }

            // Busy is checked before Disk, so a log that matches both counts as Busy.
            if (Has("renbevan-busy")
             || Has("could not be shut down") || Has("code 32.") || Has("being used by another process"))
                return Failure.Busy;

            if (Has("requires at least") || Has("code 112."))
                return Failure.Disk;

            return Failure.Generic;
        }

        /// <summary>
        /// Whether the installer logged that the VPN was on.
        /// </summary>
        public bool VpnWasOn()
        {
            try
            {
                // Unlike Classify, this match is case-sensitive.
                return ReadLog().IndexOf("renbevan: vpn was on", StringComparison.Ordinal) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 400 MB free on the Program Files drive.
        /// </summary>
        public const long NeedBytes = 400L << 20;

        public static bool EnoughSpace(out string drive)
        {
            // If the lookup throws before the root is known, the reported drive stays "C".
            drive = "C";
            try
            {
                var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
                // For example "C:\" becomes "C".
                drive = root.TrimEnd('\\', ':');
                return new DriveInfo(root).AvailableFreeSpace >= NeedBytes;
            }
            catch
            {
                // when it cannot be sure, finding out is not worth blocking the install
                return true;
            }
        }

        public Progress Read()
        {
            var p = new Progress();
            try
            {
                string text = ReadLog();
                if (text.Length == 0) return p;

                int at = 0;
                // Each occurrence counts as one file; adding 14, the marker's length, resumes the
                // search after it. A log with three such lines gives Files = 3.
                while ((at = text.IndexOf("Dest filename:", at, StringComparison.Ordinal)) >= 0)
                {
                    p.Files++;
                    at += 14;
                }

                p.Service = text.IndexOf("-- Run entry --", StringComparison.Ordinal) >= 0;
                p.Succeeded = text.IndexOf("Installation process succeeded", StringComparison.Ordinal) >= 0;
            }
            catch
            {
                // being read while it is being written, try again next tick
            }
            return p;
        }

        /// <summary>
        /// Keeps a copy of the log in %TEMP% and deletes the temp folder.
        /// </summary>
        public void Cleanup()
        {
            try
            {
                if (LogPath != null && File.Exists(LogPath))
                {
                    // Overwrites the copy from the previous run.
                    File.Copy(LogPath, Path.Combine(Path.GetTempPath(), "bravaren-last.log"), true);
                }
            }
            catch { }

            try
            {
                // The recursive delete also removes the log, which is why the copy is made first.
                if (_dir != null) Directory.Delete(_dir, true);
            }
            catch
            {
            }
        }

        public static (Version Installed, string Dir) Installed()
        {
            try
            {
                // The 64-bit registry view is opened explicitly, so the key is looked up in the
                // same place whether this process runs as 32-bit or 64-bit.
                using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = machine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + AppId + "_is1"))
                {
                    // A missing key or any error gives (null, null). A key with an unparsable
                    // version gives 0.0.0, so a caller can tell "not installed" from "installed,
                    // version unknown".
                    if (key == null) return (null, null);
                    Version.TryParse(key.GetValue("DisplayVersion") as string, out var v);
                    string dir = (key.GetValue("InstallLocation") as string)?.TrimEnd('\\');
                    return (v ?? new Version(0, 0, 0), dir);
                }
            }
            catch { return (null, null); }
        }

        public static string AppExe()
        {
            var (_, dir) = Installed();
            // Falls back to a "renbevan" folder under Program Files when no install location is
            // recorded.
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "renbevan");
            return Path.Combine(dir, "renbevan.exe");
        }

        public static int RunSilent(string[] args)
        {
            // Runs without a window: it blocks on the extraction result, starts the installer
            // without shell execution or elevation, waits for it and returns its exit code. A
            // missing resource or any failure gives 1, and cleanup runs either way.
            var e = new Engine();
            e.Prepare();
            if (e._extract == null) return 1;
            try
            {
                string exe = e._extract.Result;
                string line = string.Join(" ", args.Select(Quote));
                using (var p = Process.Start(new ProcessStartInfo(exe, line)
                {
                    UseShellExecute = false,
                    WorkingDirectory = e._dir
                }))
                {
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch
            {
                return 1;
            }
            finally
            {
                e.Cleanup();
            }
        }

        /// <summary>
        /// Wraps an argument in quotes only if it has a space and does not already start with a
        /// quote; for example /DIR=C:\My App becomes "/DIR=C:\My App".
        /// </summary>
        static string Quote(string a) =>
            a.IndexOf(' ') < 0 || a.StartsWith("\"") ? a : "\"" + a + "\"";

        public enum Failure { None, Busy, Disk, Generic }

        /// <summary>
        /// Filled from the log by Read; a new value has zero files and both flags false.
        /// </summary>
        public struct Progress
        {
            public int Files;
            public bool Service;
            public bool Succeeded;
        }
    }
}
