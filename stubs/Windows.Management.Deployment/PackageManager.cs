// Stand-in for Windows' package deployment API (Windows.Management.Deployment and
// Windows.ApplicationModel, not served). The package list is kept in packages.json beside the
// settings file (see GalriTro.Api.LocalStore); a staged package's identity is read from the
// AppxManifest.xml inside the .msix (a zip file).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using GalriTro.Api;
using Newtonsoft.Json;
using Windows.ApplicationModel;

namespace Windows.ApplicationModel
{
    public class PackageId
    {
        public string Name { get; set; }

        public string Publisher { get; set; }

        public string FullName { get; set; }

        public string FamilyName { get; set; }
    }

    public class Package
    {
        public PackageId Id { get; set; }

        public string ExternalLocation { get; set; }

        public bool Provisioned { get; set; }

        public Windows.Management.Deployment.PackageStatus Status { get; set; }
    }
}

namespace Windows.Management.Deployment
{
    [Flags]
    public enum PackageStatus
    {
        OK = 0,
        Disabled = 0x100
    }

    public enum RemovalOptions
    {
        None = 0,
        RemoveForAllUsers = 0x80000
    }

    public class StagePackageOptions
    {
        public Uri ExternalLocationUri { get; set; }
    }

    public class DeploymentResult
    {
        public Exception ExtendedErrorCode { get; internal set; }

        public string ErrorText { get; internal set; }

        public Guid ActivityId { get; } = Guid.NewGuid();
    }

    /// <summary>
    /// An operation that runs on the thread pool; it takes AsTask() and can be awaited.
    /// </summary>
    public class DeploymentOperation
    {
        private readonly Task<DeploymentResult> _task;

        internal DeploymentOperation(Func<DeploymentResult> work)
        {
            _task = Task.Run(work);
        }

        public Task<DeploymentResult> AsTask() => _task;

        public TaskAwaiter<DeploymentResult> GetAwaiter() => _task.GetAwaiter();
    }

    public class PackageManager
    {
        private static readonly object Sync = new object();

        internal static string PackagesPath => Path.Combine(LocalStore.Folder, "packages.json");

        /// <summary>
        /// This stub reads packages.json for any user. Windows' PackageManager requires
        /// administrator rights for FindPackages without arguments.
        /// </summary>
        public IEnumerable<Package> FindPackages() => Load();

        public IEnumerable<Package> FindProvisionedPackages() => Load().Where(package => package.Provisioned);

        /// <summary>
        /// Only the manifest's Identity is read and recorded; no files are staged, whereas Windows
        /// puts the package's contents on the machine.
        /// </summary>
        public DeploymentOperation StagePackageByUriAsync(Uri packageUri, StagePackageOptions options)
        {
            return new DeploymentOperation(() =>
            {
                try
                {
                    XElement identity;
                    using (var msix = ZipFile.OpenRead(packageUri.LocalPath))
                    {
                        var manifest = msix.GetEntry("AppxManifest.xml") ?? throw new InvalidDataException("The package has no AppxManifest.xml.");
                        using (var stream = manifest.Open())
                        {
                            identity = XDocument.Load(stream).Descendants().First(element => element.Name.LocalName == "Identity");
                        }
                    }
                    var name = (string)identity.Attribute("Name");
                    var publisher = (string)identity.Attribute("Publisher");
                    var publisherId = PublisherId(publisher);
                    var package = new Package
                    {
                        Id = new PackageId
                        {
                            Name = name,
                            Publisher = publisher,
                            FullName = $"{name}_{(string)identity.Attribute("Version")}_{(string)identity.Attribute("ProcessorArchitecture") ?? "neutral"}__{publisherId}",
                            FamilyName = $"{name}_{publisherId}"
                        },
                        ExternalLocation = options?.ExternalLocationUri?.LocalPath
                    };
                    Change(packages =>
                    {
                        packages.RemoveAll(p => p.Id.FullName == package.Id.FullName);
                        packages.Add(package);
                        return true;
                    });
                    return new DeploymentResult();
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException || ex is InvalidOperationException || ex is System.Xml.XmlException)
                {
                    return new DeploymentResult { ExtendedErrorCode = ex, ErrorText = ex.Message };
                }
            });
        }

        public DeploymentOperation ProvisionPackageForAllUsersAsync(string packageFamilyName)
        {
            return new DeploymentOperation(() => Result(Change(packages => Set(packages.Where(p => p.Id.FamilyName == packageFamilyName), p => p.Provisioned = true)), packageFamilyName));
        }

        public DeploymentOperation DeprovisionPackageForAllUsersAsync(string packageFamilyName)
        {
            return new DeploymentOperation(() => Result(Change(packages => Set(packages.Where(p => p.Id.FamilyName == packageFamilyName), p => p.Provisioned = false)), packageFamilyName));
        }

        /// <summary>
        /// removalOptions is ignored here, so RemoveForAllUsers does nothing more than None. In
        /// Windows it removes the package for every user.
        /// </summary>
        public DeploymentOperation RemovePackageAsync(string packageFullName, RemovalOptions removalOptions)
        {
            return new DeploymentOperation(() => Result(Change(packages => packages.RemoveAll(p => p.Id.FullName == packageFullName) > 0), packageFullName));
        }

        public void SetPackageStatus(string packageFullName, PackageStatus status)
        {
            Change(packages => Set(packages.Where(p => p.Id.FullName == packageFullName), p => p.Status |= status));
        }

        public void ClearPackageStatus(string packageFullName, PackageStatus status)
        {
            Change(packages => Set(packages.Where(p => p.Id.FullName == packageFullName), p => p.Status &= ~status));
        }

        private static bool Set(IEnumerable<Package> packages, Action<Package> change)
        {
            var found = packages.ToList();
            found.ForEach(change);
            return found.Count > 0;
        }

        private static DeploymentResult Result(bool found, string name)
        {
            return found ? new DeploymentResult() : new DeploymentResult { ExtendedErrorCode = new KeyNotFoundException(name), ErrorText = $"Package {name} was not found." };
        }

        private static List<Package> Load()
        {
            lock (Sync)
            {
                return File.Exists(PackagesPath) ? JsonConvert.DeserializeObject<List<Package>>(File.ReadAllText(PackagesPath)) ?? new List<Package>() : new List<Package>();
            }
        }

        private static bool Change(Func<List<Package>, bool> change)
        {
            lock (Sync)
            {
                var packages = Load();
                var changed = change(packages);
                Directory.CreateDirectory(LocalStore.Folder);
                File.WriteAllText(PackagesPath, JsonConvert.SerializeObject(packages, Formatting.Indented));
                return changed;
            }
        }

        /// <summary>
        /// A short id derived from the publisher, as package family names carry one.
        /// </summary>
        private static string PublisherId(string publisher)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.Unicode.GetBytes(publisher ?? string.Empty));
                const string alphabet = "0123456789abcdefghjkmnpqrstvwxyz";
                // Each character here is one hash byte modulo 32, so the id differs from the one
                // Windows derives. Windows encodes the first 64 bits of the same SHA-256 hash five
                // bits at a time.
                return new string(hash.Take(13).Select(b => alphabet[b % 32]).ToArray());
            }
        }
    }
}
