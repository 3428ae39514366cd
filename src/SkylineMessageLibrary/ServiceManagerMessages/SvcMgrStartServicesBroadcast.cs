using System.Collections.Generic;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages
{
    /// <summary>
    /// Starts services on all nodes or the named ones. AllServices starts the auto-start
    /// services; a Count of 0 starts each service's default instance count.
    /// </summary>
    public class SvcMgrStartServicesBroadcast
    {
        public bool AllNodes { get; }
        public List<string> NodeNames { get; }
        public bool AllServices { get; }
        public List<string> ServiceNames { get; }
        public int Count { get; }

        public SvcMgrStartServicesBroadcast(bool allNodes, List<string> nodeNames, bool allServices, List<string> serviceNames, int count)
        {
            AllNodes = allNodes;
            NodeNames = nodeNames;
            AllServices = allServices;
            ServiceNames = serviceNames;
            Count = count;
        }
    }
}
