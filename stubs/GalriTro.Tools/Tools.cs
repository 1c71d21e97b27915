// Stand-in for the maker's tools library (GalriTro.Tools, not served).
using System;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using GalriTro.Api;

namespace GalriTro.Tools
{
    public static class GroupMembership
    {
        /// <summary>
        /// The Windows administrator role; under Mono on Unix, the root user.
        /// </summary>
        public static bool IsAdministrator()
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                return Environment.UserName == "root";
            }
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }

    /// <summary>
    /// Held across processes by an exclusive lock file in the temporary folder: the share mode
    /// keeps out this process, the lock keeps out the others.
    /// </summary>
    public sealed class SingleInstanceGuard : IDisposable
    {
        private FileStream _lock;

        public SingleInstanceGuard(string id)
        {
            try
            {
                _lock = new FileStream(Path.Combine(Path.GetTempPath(), id + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                _lock.Lock(0, 1);
            }
            catch (IOException)
            {
                _lock?.Dispose();
                _lock = null;
            }
        }

        public bool IsFirstInstance => _lock != null;

        public void Dispose()
        {
            _lock?.Dispose();
            _lock = null;
        }
    }

    public static class CrashDump
    {
        /// <summary>
        /// Writes each unhandled exception of the process to crash-&lt;process id&gt;.txt in the
        /// crashes folder beside the settings file.
        /// </summary>
        public static void EnableCrashDumps()
        {
            AppDomain.CurrentDomain.UnhandledException -= WriteDump;
            AppDomain.CurrentDomain.UnhandledException += WriteDump;
        }

        private static void WriteDump(object sender, UnhandledExceptionEventArgs e)
        {
            var folder = Path.Combine(LocalStore.Folder, "crashes");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, $"crash-{System.Diagnostics.Process.GetCurrentProcess().Id}.txt"), $"{DateTime.UtcNow:o} {e.ExceptionObject}{Environment.NewLine}");
        }
    }

    public static class AssemblyEntries
    {
        public static string AssemblyName => (Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()).GetName().Name;
    }
}
