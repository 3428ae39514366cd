namespace NationalInstruments.Skyline.AkkaUtilities.ConsoleShell
{
    /// <summary>
    /// Asks a command to print its usage, for "help &lt;command&gt;".
    /// </summary>
    public class PrintUsage
    {
    }
}
