using System;

namespace NationalInstruments.Skyline.AkkaUtilities.ConsoleShell
{
    /// <summary>
    /// Marks a command actor for the console shell. Aliases is a comma-separated list of other
    /// names; HasPrintUsage tells that the actor answers <see cref="PrintUsage"/> for "help".
    /// The actor has a static Factory(IUntypedActorContext) method that creates it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ConsoleCommandAttribute : Attribute
    {
        public string Name { get; set; }
        public string ShortDescription { get; set; }
        public string Aliases { get; set; }
        public bool HasPrintUsage { get; set; }
    }
}
