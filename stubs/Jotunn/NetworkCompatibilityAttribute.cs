// Stand-in for Jotunn's NetworkCompatibility attribute and its enums, written from the plug-in's calls.
using System;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced }

    public enum VersionStrictness { None }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}
