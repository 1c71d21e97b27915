// Stand-in for the product's local settings service (not served): the settings live in one JSON
// file on this machine, settings.json in the folder named by GALRITRO_DATA_DIR, else in
// CommonApplicationData\JalviBex\LocalServices. Values sit under "values", flags under "flags".
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace GalriTro.Api
{
    internal static class LocalStore
    {
        internal const string FolderVariable = "GALRITRO_DATA_DIR";

        /// <summary>
        /// The product's licence answer: never read from nor written to the file. Every process
        /// starts with it false; only a SetValue call in the same process changes it.
        /// </summary>
        internal const string SubscriptionSettingName = "status.windows.secl.subscription.valid";

        internal static bool SubscriptionValid;

        private static readonly object Sync = new object();

        internal static string Folder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable(FolderVariable);
                return string.IsNullOrEmpty(folder)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalviBex", "LocalServices")
                    : folder;
            }
        }

        internal static string SettingsPath => Path.Combine(Folder, "settings.json");

        internal static JObject Load()
        {
            lock (Sync)
            {
                var path = SettingsPath;
                if (!File.Exists(path))
                {
                    return new JObject();
                }
                var text = File.ReadAllText(path);
                return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
            }
        }

        internal static JToken Read(string section, string name)
        {
            return Load()[section]?[name];
        }

        internal static void Write(string section, string name, JToken value)
        {
            lock (Sync)
            {
                var root = Load();
                if (!(root[section] is JObject values))
                {
                    root[section] = values = new JObject();
                }
                values[name] = value;

                Directory.CreateDirectory(Folder);
                var path = SettingsPath;
                var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(temporary, root.ToString());
                if (File.Exists(path))
                {
                    File.Replace(temporary, path, null);
                }
                else
                {
                    File.Move(temporary, path);
                }
            }
        }
    }
}
