// Stand-in for the maker's endpoint data collector (Radar.SystemCollector, not served): the parts
// it collects. Items compare by value and come back whole from their JSON.
using System;
using System.Collections.Generic;
using System.Linq;
using Radar.SystemCollector.Common;

namespace Radar.SystemCollector.Common
{
    /// <summary>
    /// Anything the collector hands out for serialization.
    /// </summary>
    public interface ICommonWindowsDataCollector
    {
    }
}

namespace Radar.SystemCollector.Entities.Windows
{
    public class WindowsOsInfo
    {
        public string WinsName { get; set; }

        public string OsVersion { get; set; }
    }

    public class CollectionInfo
    {
        public DateTime StartDateTime { get; set; }

        public DateTime EndDateTime { get; set; }
    }

    public class WindowsIdentityInfo
    {
        public string MachineName { get; set; }

        public string UserName { get; set; }

        public string DomainName { get; set; }
    }

    public class InstalledSoftwareInfo : IEquatable<InstalledSoftwareInfo>
    {
        /// <summary>
        /// The Uninstall key the entry was read from.
        /// </summary>
        public string Entry { get; set; }

        public string DisplayName { get; set; }

        public string DisplayVersion { get; set; }

        public string Publisher { get; set; }

        public bool Equals(InstalledSoftwareInfo other)
        {
            return other != null && Entry == other.Entry && DisplayName == other.DisplayName
                   && DisplayVersion == other.DisplayVersion && Publisher == other.Publisher;
        }

        public override bool Equals(object obj) => Equals(obj as InstalledSoftwareInfo);

        public override int GetHashCode() => (Entry ?? string.Empty).GetHashCode();
    }

    public class WindowsUpdateInfo : IEquatable<WindowsUpdateInfo>
    {
        public string UpdateId { get; set; }

        public string Title { get; set; }

        public bool Equals(WindowsUpdateInfo other)
        {
            return other != null && UpdateId == other.UpdateId && Title == other.Title;
        }

        public override bool Equals(object obj) => Equals(obj as WindowsUpdateInfo);

        public override int GetHashCode() => (UpdateId ?? string.Empty).GetHashCode();
    }

    public class MissingUpdateInfo : IEquatable<MissingUpdateInfo>
    {
        public WindowsUpdateInfo WindowsUpdateInfo { get; set; }

        public bool Equals(MissingUpdateInfo other)
        {
            return other != null && Equals(WindowsUpdateInfo, other.WindowsUpdateInfo);
        }

        public override bool Equals(object obj) => Equals(obj as MissingUpdateInfo);

        public override int GetHashCode() => WindowsUpdateInfo?.GetHashCode() ?? 0;
    }

    public class PortsInfo
    {
        /// <summary>
        /// Listening ports, ascending and without repeats.
        /// </summary>
        public List<int> ListeningPorts { get; set; } = new List<int>();

        public IEnumerable<int> GetObservedPorts() => ListeningPorts.Distinct().OrderBy(port => port);
    }
}

namespace Radar.SystemCollector.Entities.Windows.Identity
{
    using Radar.SystemCollector.Entities.Windows;

    /// <summary>
    /// The identity payload: the machine's name, when it was collected and who it is.
    /// </summary>
    public class WindowsIdentityStandaloneInfo : ICommonWindowsDataCollector
    {
        public WindowsIdentityStandaloneInfo(string winsName, CollectionInfo collectionInfo, WindowsIdentityInfo identityInfo)
        {
            WinsName = winsName ?? throw new ArgumentNullException(nameof(winsName));
            CollectionInfo = collectionInfo ?? throw new ArgumentNullException(nameof(collectionInfo));
            IdentityInfo = identityInfo ?? throw new ArgumentNullException(nameof(identityInfo));
        }

        public string WinsName { get; }

        public CollectionInfo CollectionInfo { get; }

        public WindowsIdentityInfo IdentityInfo { get; }
    }
}

namespace Radar.SystemCollector.CustomExceptions
{
    public class InstalledSoftwareInfoCollectorException : Exception
    {
        public InstalledSoftwareInfoCollectorException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    public class MissingUpdatesInfoCollectorException : Exception
    {
        public MissingUpdatesInfoCollectorException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
