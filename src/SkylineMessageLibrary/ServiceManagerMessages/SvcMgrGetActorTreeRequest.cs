namespace NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages
{
    /// <summary>
    /// Asks a service manager for its actor tree, a diagnostic.
    /// </summary>
    public class SvcMgrGetActorTreeRequest
    {
    }
}
