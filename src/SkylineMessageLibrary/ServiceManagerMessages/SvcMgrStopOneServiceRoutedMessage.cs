namespace NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages
{
    /// <summary>
    /// Stops one service instance, by process id (when not 0) or else by GUID, on the node whose
    /// service manager is the destination. Kill ends the process rather than asking it to stop.
    /// </summary>
    public class SvcMgrStopOneServiceRoutedMessage : RoutedMessage
    {
        public int ProcessId { get; }
        public string ServiceGuid { get; }
        public bool Kill { get; }

        public SvcMgrStopOneServiceRoutedMessage(string destination, int processId, string serviceGuid, bool kill)
            : base(destination)
        {
            ProcessId = processId;
            ServiceGuid = serviceGuid;
            Kill = kill;
        }
    }
}
