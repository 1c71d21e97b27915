/*
 * Records the last command line and usage status as named values under a debug registry key in the
 * 32-bit view of HKLM. Nothing is written unless a separate flag key holds a nonzero RadarDebug
 * value. Any failure is logged at debug level and swallowed, so callers never see an exception.
 */
using Microsoft.Win32;
using NLog;
using System;

namespace GalriTro.RadarTools.Utilities
{
    internal class DebugInfoWriter
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private const string OneClientDebugRegistryPath = @"SOFTWARE\JalviBex_Debug\OneClient";
        private const string RadarDebugRegistryPath = @"SOFTWARE\JalviBex_Debug\Radar";
        private const string DebugRegistryValueName = "RadarDebug";

        internal void WriteCommandLine(string cmd)
        {
            Write("LastCommandLine", cmd);
        }

        internal void WriteUsageStatus(string cmd)
        {
            Write("LastUsageStatus", cmd);
        }

        private static void Write(string key, object value)
        {
            RegistryKey local32RegKey = null;
            RegistryKey oneClientDebugKey = null;
            RegistryKey radarDebugKey = null;

            try
            {
                local32RegKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                oneClientDebugKey = local32RegKey.OpenSubKey(OneClientDebugRegistryPath);
                // A missing key or value gives 0, which skips writing; non-numeric data makes
                // Convert.ToInt32 throw, which lands in the catch.
                var radarDebug = oneClientDebugKey?.GetValue(DebugRegistryValueName, 0) ?? 0;
                if (Convert.ToInt32(radarDebug) == 0)
                {
                    return;
                }

                // CreateSubKey opens the target key for writing and creates it if absent, unlike
                // the read-only OpenSubKey above.
                radarDebugKey = local32RegKey.CreateSubKey(RadarDebugRegistryPath);
                radarDebugKey?.SetValue(key, value);
            }
            catch (Exception e)
            {
                Log.Debug($"Unable to accomplish writing {key}. Error: " + e.GetBaseException().Message);
            }
            finally
            {
                oneClientDebugKey?.Dispose();
                radarDebugKey?.Dispose();
                local32RegKey?.Dispose();
            }
        }
    }
}
