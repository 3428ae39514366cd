using System.Text.Json;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// A message as it came off the bus: the name of its type and its JSON body. BasicReturn is
    /// true when the bus handed back a request that no service manager took.
    /// </summary>
    public class GenericMessage
    {
        public string Name { get; }
        public byte[] Body { get; }
        public bool BasicReturn { get; }

        public GenericMessage(string name, byte[] body, bool basicReturn)
        {
            Name = name;
            Body = body;
            BasicReturn = basicReturn;
        }

        /// <summary>
        /// Reads the body as the typed message.
        /// </summary>
        public T To<T>()
        {
            return JsonSerializer.Deserialize<T>(Body);
        }
    }
}
