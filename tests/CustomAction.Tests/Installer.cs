/*
 * Sets HOME, XDG_DATA_HOME and the Mono registry and event log variables to folders under one
 * per-run Root, then puts stubs/bin first on PATH. The static constructor does this once, before
 * any member is used. Run calls InstallerHost.Main in this process, so the actions see these
 * settings. Reset and Entries work on the same key, store and log that the tests check.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace garralor
{
    // Runs the custom actions through InstallerHost, kept apart from this machine:
    // home, registry, event log and working folder all in one temporary folder.
    static class Installer
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test process gets its own
        /// root.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "dorvetro-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Store = Path.Combine(Root, "home", ".pnputil", "DriverStore");
        /// <summary>
        /// On Mono LocalApplicationData follows XDG_DATA_HOME, so InstallerHost's Temp/DORVETRO
        /// folder lands here.
        /// </summary>
        public static readonly string UnpackFolder = Path.Combine(Root, "share", "Temp", "DORVETRO");
        public const string Key = @"Software\DORVETRO\DORVETROSpatialAudio";

        static Installer()
        {
            Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "share"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "eventlog"));

            // stubs/bin holds the stand-ins for pnputil.exe and powershell.exe
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up the parent folders from the base directory until stubs/bin is found.
            while (!Directory.Exists(Path.Combine(dir, "stubs", "bin")))
                dir = Path.GetDirectoryName(dir);
            // ':' is the Unix PATH separator.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));

            // ProgramFiles and Windows are "" on Mono: their folders are made here
            Directory.CreateDirectory(Root);
            Environment.CurrentDirectory = Root;
        }

        public static int Run(params string[] args)
        {
            return InstallerHost.Main(args);
        }

        public static void Reset()
        {
            // Passing false means no exception is thrown when the tree is already missing.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\DORVETRO", false);
            if (Directory.Exists(Store))
                Directory.Delete(Store, true);
            // The log exists only after its first write, so it is cleared only when present.
            if (EventLog.Exists("DORVETRO"))
                using (EventLog log = new EventLog("DORVETRO"))
                    log.Clear();
        }

        public static EventLogEntry[] Entries()
        {
            using (EventLog log = new EventLog("DORVETRO"))
                return log.Entries.Cast<EventLogEntry>().ToArray();
        }
    }
}
