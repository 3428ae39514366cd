using System;
using System.Threading;
using Akka.Actor;

namespace NationalInstruments.Skyline.ServiceManagerShell
{
    /// <summary>
    /// Starts the shell and hands it the typed lines, one at a time, until it stops.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Akka's own log lines are kept off the console, which shows the commands' output only.
        /// </summary>
        public static readonly string AkkaConfig = "akka { loglevel = OFF, stdout-loglevel = OFF }";

        public static void Main()
        {
            var system = ActorSystem.Create("ServiceManagerShell", AkkaConfig);
            var stopEvent = new ManualResetEvent(false);
            var shell = system.ActorOf(Props.Create(() => new Shell(stopEvent)), Shell.ModuleName);
            while (!stopEvent.WaitOne(0))
            {
                Console.Write("> ");
                // The end of input ends the shell as "exit" does.
                var reply = shell.Ask(Console.ReadLine() ?? "exit");
                WaitHandle.WaitAny(new[] { stopEvent, ((IAsyncResult)reply).AsyncWaitHandle });
            }
            system.Terminate().Wait();
        }
    }
}
