namespace NationalInstruments.Skyline.AkkaUtilities.ConsoleShell
{
    /// <summary>
    /// A command's answer that it is done; the console shell takes the next line after it.
    /// </summary>
    public class CommandComplete
    {
    }
}
