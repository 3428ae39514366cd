namespace NationalInstruments.Skyline.SkylineMessageLibrary
{
    /// <summary>
    /// A message for one destination only, such as the service manager of one node.
    /// </summary>
    public abstract class RoutedMessage
    {
        public string Destination { get; }

        protected RoutedMessage(string destination)
        {
            Destination = destination;
        }
    }
}
