/*
 * Adds and removes a shell verb under three HKEY_CLASSES_ROOT keys, so that Explorer shows a scan
 * entry for files, folders and drives. Register creates one verb subkey per key, with a display
 * text, an icon and a command subkey that starts this assembly with /ScanType=folder and the
 * clicked path. Unregister deletes those subkeys. Both log the outcome and turn any exception into
 * false, so a failure stops the loop and leaves the keys already handled as they are.
 */
using System;
using Microsoft.Win32;
using NLog;

namespace GalriTro.ScanWizard
{
    /// <summary>
    /// The classic Explorer context menu: a verb for files, folders and drives under
    /// HKEY_CLASSES_ROOT whose command scans the clicked target with this program.
    /// </summary>
    public class ClassicContextMenuRegistration : IClassicContextMenuRegistration
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private const string _verb = "GalriTroScanWizard";
        private const string _verbText = "Scan for threats";
        /// <summary>
        /// The asterisk key covers every file type, and Directory and Drive cover folders and drive
        /// roots. Register and Unregister walk this same list, so a key added here is both created
        /// and removed.
        /// </summary>
        private static readonly string[] _shellKeys = { @"*\shell", @"Directory\shell", @"Drive\shell" };

        public bool Register()
        {
            var program = typeof(ClassicContextMenuRegistration).Assembly.Location;
            try
            {
                foreach (var shellKey in _shellKeys)
                {
                    // CreateSubKey opens a key that already exists, so registering twice
                    // overwrites the same values instead of failing.
                    using (var verb = Registry.ClassesRoot.CreateSubKey(shellKey + @"\" + _verb))
                    using (var command = verb.CreateSubKey("command"))
                    {
                        verb.SetValue(string.Empty, _verbText);
                        verb.SetValue("Icon", program);
                        // Explorer puts the clicked path in place of %1. Quoting it and the
                        // program path keeps paths with spaces as one argument each.
                        command.SetValue(string.Empty, $"\"{program}\" /ScanType=folder \"%1\"");
                    }
                }
                _logger.Info("Classic context menu has been registered.");
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Classic context menu registration has failed.");
                return false;
            }
        }

        /// <summary>
        /// Keys already gone count as removed.
        /// </summary>
        public bool Unregister()
        {
            try
            {
                foreach (var shellKey in _shellKeys)
                {
                    // DeleteSubKeyTree also removes the command subkey under the verb.
                    Registry.ClassesRoot.DeleteSubKeyTree(shellKey + @"\" + _verb, false);
                }
                _logger.Info("Classic context menu has been unregistered.");
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Classic context menu unregistration has failed.");
                return false;
            }
        }
    }
}
