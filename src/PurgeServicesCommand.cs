/*
 * Console command actor that ignores its arguments: it prints a notice, broadcasts a request to
 * purge stopped services and replies CommandComplete at once, without waiting for any answer to
 * the broadcast.
 */
using Akka.Actor;
using NationalInstruments.Skyline.AkkaUtilities;
using NationalInstruments.Skyline.AkkaUtilities.ConsoleShell;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;

namespace NationalInstruments.Skyline.ServiceManagerShell
{
    [ConsoleCommand(Name = "purge", ShortDescription = "Purge all 'Stopped' services from the service status lists", HasPrintUsage = false)]
    public class PurgeServicesCommand : SkylineReceiveActor
    {
        private static readonly string ModuleName = "PurgeServicesCommand";
        public PurgeServicesCommand() : base(ModuleName)
        {
            Receive<CommandArgs>(m => Handle(m));
        }
        public static IActorRef Factory(IUntypedActorContext context)
        {
            return context.ActorOf(Props.Create(() => new PurgeServicesCommand()));
        }

        private void Handle(CommandArgs command)
        {
            MessageBus.Console.WriteLine("Purging stopped services from distributes list...");
            PublishBroadcast(new SvcMgrPurgeStoppedServicesRequestBroadcast());
            // The reply goes out right after publishing, so the command ends whether or not any
            // service manager acts on the purge.
            Context.Sender.Tell(new CommandComplete());
        }
    }
}
