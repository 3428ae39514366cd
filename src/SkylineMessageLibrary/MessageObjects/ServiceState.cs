namespace NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects
{
    /// <summary>
    /// The run state of a service instance; "ps -o state" sorts in this order.
    /// </summary>
    public enum ServiceState
    {
        Running,
        Stopped
    }
}
