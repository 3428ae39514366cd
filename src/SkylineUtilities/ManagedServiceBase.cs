using System;

namespace NationalInstruments.Skyline.SkylineUtilities
{
    /// <summary>
    /// Node names and the bus destinations of the service managers that run on them.
    /// </summary>
    public static class ManagedServiceBase
    {
        /// <summary>
        /// The node this program runs on.
        /// </summary>
        public static string NodeName => Environment.MachineName;

        /// <summary>
        /// The destination of the service manager of <paramref name="nodeName"/>: the name of the
        /// queue that it reads routed messages from.
        /// </summary>
        public static string GetServiceManager(string nodeName)
        {
            return "ServiceManager." + nodeName;
        }
    }
}
