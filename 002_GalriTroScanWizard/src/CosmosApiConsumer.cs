/*
 * Base class that lazily creates a single Cosmos settings provider and releases it with itself.
 * The first GetSettingsProvider call decides the client id; Dispose disposes the provider at most
 * once, and only if it implements IDisposable.
 */
using System;
using NLog;
using GalriTro;

namespace GalriTro.ScanWizard
{
    public class CosmosApiConsumer : IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private Api.ISettingsProvider _settingsProvider;

        private bool _disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing && _settingsProvider != null)
                {
                    var disposable = _settingsProvider as IDisposable;
                    if (disposable != null)
                    {
                        _logger.Debug("Disposing _settingsProvider");
                        disposable.Dispose();
                    }
                }

                _disposed = true;
            }
        }

        protected virtual Api.ISettingsProvider GetSettingsProvider(string clientId = null)
        {
            if(_settingsProvider == null)
            {
                // Uses System scope. A null or empty clientId falls back to the runtime type name,
                // so a subclass called Foo gets the id Foo. Later calls return the cached instance
                // and ignore their argument.
                _settingsProvider = new Api.CosmosApi(Api.CosmosScope.System, string.IsNullOrEmpty(clientId) ? GetType().Name : clientId);
            }

            return _settingsProvider;
        }
    }
}
