/*
 * Maps each output data type to its topic name and a versioned topic label.
 */
using GalriTro.RadarTools.Utilities;
using System.Collections.Generic;
using GalriTro.RadarTools;
using GalriTro.RadarTools.Entities;

namespace GalriTro.RadarTools.Utilities
{
    internal static class OutputDataHelper
    {
        internal static Dictionary<OutputDataType, OutputConfiguration> Configurations
        {
            get
            {
                // A new dictionary is built on every get, so a caller that changes its copy does
                // not affect other callers.
                return new Dictionary<OutputDataType, OutputConfiguration>()
                {
                    {OutputDataType.VM, new OutputConfiguration(OutputDataType.VM, "local-vuln-scan", 1) },
                    {OutputDataType.IdentityStandalone, new OutputConfiguration(OutputDataType.IdentityStandalone, "local-identities", 1) }
                };
            }
        }
    }

    internal class OutputConfiguration
    {
        public OutputConfiguration(OutputDataType type, string topic, int version)
        {
            Topic = topic;
            // Topic "local-vuln-scan" with version 1 gives "local-vuln-scan-v1".
            Version = $"{topic}-v{version}";
        }
        internal string Topic { get; }

        internal string Version { get; }
    }
}
