namespace NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages
{
    /// <summary>
    /// Asks a service manager for the list of service instances on all nodes.
    /// </summary>
    public class SvcMgrGetServiceInfoSnapshotRequest
    {
    }
}
