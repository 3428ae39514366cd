namespace NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages
{
    /// <summary>
    /// Removes the stopped service instances from the service managers' lists.
    /// </summary>
    public class SvcMgrPurgeStoppedServicesRequestBroadcast
    {
    }
}
