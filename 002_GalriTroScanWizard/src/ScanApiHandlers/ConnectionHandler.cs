/*
 * Tracks a connection state so that callers can block until it is connected.
 * OnConnectionStateChanged sets or resets a manual-reset event and raises OnConnected or
 * OnDisconnected. WaitForConnection waits on that event and returns false if the timeout passes
 * first.
 */
using NLog;
using System;
using System.Threading;

namespace GalriTro.ScanWizard.ScanApiHandlers
{
    internal class ConnectionHandler : IDisposable
    {
        private int _disposed = 0;
        /// <summary>
        /// Manual reset keeps the event signaled, releasing every waiter, until a disconnect resets
        /// it.
        /// </summary>
        private readonly EventWaitHandle _connectedEvent = new ManualResetEvent(false);

        /// <summary>
        /// Starting with empty delegates lets the events be raised without a null check.
        /// </summary>
        public event EventHandler OnConnected = delegate { };
        public event EventHandler OnDisconnected = delegate { };

        public ConnectionHandler()
        {
            // empty
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
            {
                return;
            }

            _connectedEvent.Dispose();
        }

        public bool WaitForConnection(TimeSpan timeout)
        {
            return _connectedEvent.WaitOne(timeout);
        }

        public void OnConnectionStateChanged(bool isConnected)
        {
            _logger.Info($"OnConnectionStateChanged: {isConnected}");

            if (isConnected == true)
            {
                _connectedEvent.Set();
                OnConnected(this, EventArgs.Empty);
            }
            else
            {
                _connectedEvent.Reset();
                OnDisconnected(this, EventArgs.Empty);
            }
        }

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    }
}
