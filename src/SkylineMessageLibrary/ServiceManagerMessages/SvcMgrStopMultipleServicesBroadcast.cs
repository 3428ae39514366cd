namespace NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages
{
    /// <summary>
    /// Stops the running instances of a service ("name" or "name.group") on a node. A null
    /// ServiceName means all services and a null NodeName means all nodes.
    /// </summary>
    public class SvcMgrStopMultipleServicesBroadcast
    {
        public string ServiceName { get; }
        public string NodeName { get; }
        public bool Kill { get; }

        public SvcMgrStopMultipleServicesBroadcast(string serviceName, string nodeName, bool kill)
        {
            ServiceName = serviceName;
            NodeName = nodeName;
            Kill = kill;
        }
    }
}
