// Stand-in for the product's event monitor (GalriTro.OneClient.Api.Reports, not served): events
// are kept in events.json beside the settings file (see GalriTro.Api.LocalStore).
using System;
using System.IO;
using System.Linq;
using GalriTro.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace GalriTro.OneClient.Api.Reports
{
    public enum EventImportance
    {
        INFORMATION,
        NOTICE,
        WARNING
    }

    public enum EventCategory
    {
        CATEGORY_FS_SCANNING
    }

    public enum EventActionType
    {
        ACTION_OPEN_URL
    }

    [Flags]
    public enum EventActionFlags
    {
        NONE = 0
    }

    public class EventException : Exception
    {
        public EventException(string message) : base(message)
        {
        }
    }

    public class EventAction
    {
        public EventAction(EventActionType type, EventActionFlags flags, string uri, string text)
        {
            Type = type;
            Flags = flags;
            Uri = uri;
            Text = text;
        }

        public EventActionType Type { get; }

        public EventActionFlags Flags { get; }

        public string Uri { get; }

        public string Text { get; }
    }

    public class FsEvent
    {
        private static readonly object Sync = new object();
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings { Converters = { new StringEnumConverter() } });

        public FsEvent(string type, EventImportance importance, EventCategory category)
        {
            Type = type;
            Importance = importance;
            Category = category;
        }

        public string Type { get; }

        public EventImportance Importance { get; }

        public EventCategory Category { get; }

        public EventAction Action { get; set; }

        internal static string EventsPath => Path.Combine(LocalStore.Folder, "events.json");

        /// <summary>
        /// Adds the event and returns its id.
        /// </summary>
        public long Create()
        {
            lock (Sync)
            {
                var events = Load();
                var id = events.Count == 0 ? 1 : events.Max(e => (long)e["id"]) + 1;
                var entry = ToJson(id);
                entry["created"] = DateTime.UtcNow;
                events.Add(entry);
                Save(events);
                return id;
            }
        }

        /// <summary>
        /// Replaces the event with this id by this one, keeping when it was created.
        /// </summary>
        public void Update(long id)
        {
            lock (Sync)
            {
                var events = Load();
                var entry = events.FirstOrDefault(e => (long)e["id"] == id) as JObject
                            ?? throw new EventException($"No event with id {id}.");
                var updated = ToJson(id);
                updated["created"] = entry["created"];
                updated["updated"] = DateTime.UtcNow;
                entry.Replace(updated);
                Save(events);
            }
        }

        private JObject ToJson(long id)
        {
            var entry = JObject.FromObject(this, Serializer);
            entry.AddFirst(new JProperty("id", id));
            return entry;
        }

        private static JArray Load()
        {
            return File.Exists(EventsPath) ? JArray.Parse(File.ReadAllText(EventsPath)) : new JArray();
        }

        private static void Save(JArray events)
        {
            Directory.CreateDirectory(LocalStore.Folder);
            File.WriteAllText(EventsPath, events.ToString());
        }
    }
}
