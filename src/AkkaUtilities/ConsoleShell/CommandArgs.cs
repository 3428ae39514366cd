using System.Collections.Immutable;

namespace NationalInstruments.Skyline.AkkaUtilities.ConsoleShell
{
    /// <summary>
    /// Runs a command with the words that followed its name.
    /// </summary>
    public class CommandArgs
    {
        public ImmutableArray<string> Args { get; }

        public CommandArgs(ImmutableArray<string> args)
        {
            Args = args;
        }
    }
}
