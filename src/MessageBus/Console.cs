namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// The console that commands write their output to.
    /// </summary>
    public static class Console
    {
        public static void WriteLine()
        {
            System.Console.WriteLine();
        }

        public static void WriteLine(string value)
        {
            System.Console.WriteLine(value);
        }

        public static void WriteLine(string format, params object[] args)
        {
            System.Console.WriteLine(format, args);
        }
    }
}
