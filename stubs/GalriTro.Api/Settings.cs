// Stand-in for the maker's settings api (GalriTro.Api, not served). Values are kept by LocalStore.
using System;
using System.Collections.Generic;
using System.IO;
using GalriTro.Scan.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace GalriTro.Api
{
    public enum CosmosScope
    {
        System,
        User
    }

    public delegate void SettingChangedHandler(string settingName);

    public interface ISettings
    {
        T GetValue<T>(string name);

        T GetValue<T>(string name, T defaultValue);

        void SetValue(string name, object value);
    }

    public interface ISettingsProvider
    {
        string GetString(string name);

        string GetJson(string name);

        SettingFlags GetFlags(string name);

        void Subscribe(string name, SettingChangedHandler handler);
    }

    /// <summary>
    /// A connection to the settings service: here, to the settings file's folder.
    /// </summary>
    public class CosmosApi : ISettingsProvider, IDisposable
    {
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings { Converters = { new StringEnumConverter() } });

        private readonly Dictionary<string, List<SettingChangedHandler>> _subscriptions = new Dictionary<string, List<SettingChangedHandler>>();
        private readonly Dictionary<string, string> _lastSeen = new Dictionary<string, string>();
        private FileSystemWatcher _watcher;
        private bool _disposed;

        public CosmosApi(CosmosScope scope, string clientId)
        {
            Scope = scope;
            ClientId = clientId;
            Directory.CreateDirectory(LocalStore.Folder);
        }

        public CosmosScope Scope { get; }

        public string ClientId { get; }

        internal event Action StoreChanged;

        internal T GetValue<T>(string name, T defaultValue)
        {
            ThrowIfDisposed();
            if (name == LocalStore.SubscriptionSettingName)
            {
                return (T)Convert.ChangeType(LocalStore.SubscriptionValid, typeof(T));
            }
            var token = LocalStore.Read("values", name);
            return token == null || token.Type == JTokenType.Null ? defaultValue : token.ToObject<T>(Serializer);
        }

        internal void SetValue(string name, object value)
        {
            ThrowIfDisposed();
            if (name == LocalStore.SubscriptionSettingName)
            {
                LocalStore.SubscriptionValid = Convert.ToBoolean(value);
                return;
            }
            LocalStore.Write("values", name, value == null ? JValue.CreateNull() : JToken.FromObject(value, Serializer));
        }

        public string GetString(string name)
        {
            return GetValue<string>(name, null);
        }

        public string GetJson(string name)
        {
            ThrowIfDisposed();
            if (name == LocalStore.SubscriptionSettingName)
            {
                return JsonConvert.SerializeObject(LocalStore.SubscriptionValid);
            }
            return LocalStore.Read("values", name)?.ToString(Formatting.None);
        }

        public SettingFlags GetFlags(string name)
        {
            ThrowIfDisposed();
            return LocalStore.Read("flags", name)?.ToObject<SettingFlags>(Serializer) ?? SettingFlags.None;
        }

        public void Subscribe(string name, SettingChangedHandler handler)
        {
            ThrowIfDisposed();
            lock (_subscriptions)
            {
                if (!_subscriptions.TryGetValue(name, out var handlers))
                {
                    _subscriptions[name] = handlers = new List<SettingChangedHandler>();
                    _lastSeen[name] = GetJson(name);
                }
                handlers.Add(handler);
            }
            Watch();
        }

        /// <summary>
        /// Watches the settings file, so changes made by any process reach the subscribers.
        /// </summary>
        internal void Watch()
        {
            lock (_subscriptions)
            {
                if (_watcher != null)
                {
                    return;
                }
                _watcher = new FileSystemWatcher(LocalStore.Folder) { NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size };
                _watcher.Changed += (sender, e) => OnStoreChanged(e.FullPath);
                _watcher.Created += (sender, e) => OnStoreChanged(e.FullPath);
                _watcher.Renamed += (sender, e) => OnStoreChanged(e.FullPath);
                _watcher.EnableRaisingEvents = true;
            }
        }

        private void OnStoreChanged(string path)
        {
            if (_disposed || !string.Equals(Path.GetFileName(path), Path.GetFileName(LocalStore.SettingsPath), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            StoreChanged?.Invoke();

            var changed = new List<KeyValuePair<string, SettingChangedHandler[]>>();
            lock (_subscriptions)
            {
                foreach (var subscription in _subscriptions)
                {
                    string current;
                    try
                    {
                        current = GetJson(subscription.Key);
                    }
                    catch (IOException)
                    {
                        // Read while another writer replaces the file: the next event tells again.
                        continue;
                    }
                    if (current != _lastSeen[subscription.Key])
                    {
                        _lastSeen[subscription.Key] = current;
                        changed.Add(new KeyValuePair<string, SettingChangedHandler[]>(subscription.Key, subscription.Value.ToArray()));
                    }
                }
            }
            foreach (var setting in changed)
            {
                foreach (var handler in setting.Value)
                {
                    handler(setting.Key);
                }
            }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(CosmosApi));
            }
        }

        public void Dispose()
        {
            _disposed = true;
            _watcher?.Dispose();
            _watcher = null;
        }
    }

    /// <summary>
    /// Typed access to the settings over a connection.
    /// </summary>
    public class SettingsApi : ISettings
    {
        private readonly CosmosApi _cosmos;

        public SettingsApi(CosmosApi cosmos)
        {
            _cosmos = cosmos ?? throw new ArgumentNullException(nameof(cosmos));
        }

        internal CosmosApi Cosmos => _cosmos;

        public T GetValue<T>(string name)
        {
            return _cosmos.GetValue(name, default(T));
        }

        public T GetValue<T>(string name, T defaultValue)
        {
            return _cosmos.GetValue(name, defaultValue);
        }

        public void SetValue(string name, object value)
        {
            _cosmos.SetValue(name, value);
        }
    }

    /// <summary>
    /// Keeps the values read; writes go through. With listening, a change of the store drops the
    /// kept values.
    /// </summary>
    public class CachingSettingsApi : ISettings, IDisposable
    {
        private readonly ISettings _inner;
        private readonly Dictionary<string, object> _cache = new Dictionary<string, object>();
        private readonly CosmosApi _listened;

        public CachingSettingsApi(ISettings settings, bool listening)
        {
            _inner = settings ?? throw new ArgumentNullException(nameof(settings));
            if (listening && settings is SettingsApi api)
            {
                _listened = api.Cosmos;
                _listened.StoreChanged += Clear;
                _listened.Watch();
            }
        }

        public T GetValue<T>(string name)
        {
            return GetValue(name, default(T));
        }

        public T GetValue<T>(string name, T defaultValue)
        {
            // The default is part of the key, so a missing value is never answered with another
            // caller's default.
            var key = name + "|" + typeof(T).FullName + "|" + defaultValue;
            lock (_cache)
            {
                if (_cache.TryGetValue(key, out var kept))
                {
                    return (T)kept;
                }
            }
            var read = _inner.GetValue(name, defaultValue);
            lock (_cache)
            {
                _cache[key] = read;
            }
            return read;
        }

        public void SetValue(string name, object value)
        {
            _inner.SetValue(name, value);
            Clear();
        }

        private void Clear()
        {
            lock (_cache)
            {
                _cache.Clear();
            }
        }

        public void Dispose()
        {
            if (_listened != null)
            {
                _listened.StoreChanged -= Clear;
            }
            Clear();
        }
    }
}

namespace GalriTro.Scan.Api
{
    [Flags]
    public enum SettingFlags
    {
        None = 0,
        Locked = 1,
        Hidden = 2
    }
}
