using Akka.Actor;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.AkkaUtilities;
using NationalInstruments.Skyline.AkkaUtilities.ConsoleShell;
using System.Threading;

namespace NationalInstruments.Skyline.ServiceManagerShell
{
    /// <summary>
    /// This actor is responsible for sending input to the console shell.
    /// </summary>
    public class Shell : SkylineReceiveActor
    {
        private readonly IActorRef _consoleShell;
        public static readonly string ModuleName = "Shell";
        private readonly ManualResetEvent _stopEvent;
        private bool _alreadyShutdown;

        /// <summary>
        /// Creates and watches the console shell; <paramref name="stopEvent"/> is set once it stops.
        /// </summary>
        public Shell(ManualResetEvent stopEvent) : base(ModuleName)
        {
            _stopEvent = stopEvent;
            _consoleShell = Context.ActorOf(Props.Create(() => new ConsoleShellActor(typeof(Shell).Assembly)), "ConsoleShell");
            Context.Watch(_consoleShell);
            Receive<string>(m => Handle(m));
            Receive<Terminated>(m => Handle(m));
        }

        private void Handle(string message)
        {
            // Forward keeps the original sender, so replies from the console shell go straight
            // back to whoever sent the input.
            _consoleShell.Forward(message);
        }

        /// <summary>
        /// A Terminated message means the watched actor has stopped; the stop event is signalled
        /// before this actor stops so a thread waiting on it can proceed.
        /// </summary>
        private void Handle(Terminated msg)
        {
            _stopEvent?.Set();
            Context.Stop(Self);
            // Records that shutdown has already happened, so later shutdown logic can avoid
            // running twice.
            _alreadyShutdown = true;
        }
    }
}
