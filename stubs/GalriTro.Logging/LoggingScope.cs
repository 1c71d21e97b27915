// Stand-in for the maker's logging library (GalriTro.Logging, not served): points NLog at a log
// file in Logs\<folder> beside the settings file (see LocalStore) and at the console.
using System;
using System.IO;
using GalriTro.Api;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace GalriTro.Logging
{
    public sealed class LoggingScope : IDisposable
    {
        private readonly LoggingConfiguration _previous;

        public LoggingScope(string folder)
        {
            _previous = LogManager.Configuration;
            var configuration = new LoggingConfiguration();
            var file = new FileTarget("file")
            {
                FileName = Path.Combine(LocalStore.Folder, "Logs", folder, Path.GetFileName(folder) + ".log"),
                Layout = "${longdate} ${level:uppercase=true} ${logger} ${message} ${exception:format=tostring}"
            };
            var console = new ConsoleTarget("console") { Layout = "${level:uppercase=true} ${message} ${exception:format=message}" };
            configuration.AddRule(LogLevel.Debug, LogLevel.Fatal, file);
            configuration.AddRule(LogLevel.Info, LogLevel.Fatal, console);
            LogManager.Configuration = configuration;
        }

        public void Dispose()
        {
            LogManager.Flush();
            LogManager.Configuration = _previous;
        }
    }
}
