/*
 * Console command actor that parses kill/stop arguments and stops services by name, all services,
 * or one service by PID or guid. Name and all-service stops are broadcast, while a PID or guid
 * stop is routed to the service manager of one node. When the cached service snapshot can't settle
 * the target, the target is saved in _processToStop and a fresh snapshot is requested. The reply,
 * matched by correlation id, finishes the stop and sends CommandComplete to the sender recorded
 * when the request went out. A basic return message while a snapshot is pending ends the command
 * the same way.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Akka.Actor;
using Akka.Util.Internal;
using NationalInstruments.Skyline.AkkaUtilities;
using NationalInstruments.Skyline.AkkaUtilities.ConsoleShell;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.ServiceManagerShell
{
    [ConsoleCommand(Name = "kill", ShortDescription = "Stop services on one or more nodes", Aliases = "stop", HasPrintUsage = true)]
    public class StopServiceCommand : SkylineReceiveActor
    {
        private static readonly string ModuleName = "StopServiceCommand";

        /// <summary>
        /// Kept across commands for the actor's lifetime, so a later PID, guid or name can be
        /// resolved without a new request; null until the first snapshot reply arrives.
        /// </summary>
        private SvcMgrGetServiceInfoSnapshotResponse _lastSnapshot;
        /// <summary>
        /// The one pending target; each ProcessToStop constructor sets exactly one of PID, guid or
        /// service name. It is cleared once a stop is sent or a snapshot reply is handled.
        /// </summary>
        private ProcessToStop _processToStop;
        /// <summary>
        /// Identifies the outstanding snapshot request; null means none is pending, which both
        /// reply handlers check.
        /// </summary>
        private string _snapshotCorrelationId;
        /// <summary>
        /// The shell that issued the pending command, saved because Context.Sender will be the
        /// reply's sender when the snapshot arrives.
        /// </summary>
        private IActorRef _sender;

        public StopServiceCommand() : base(ModuleName)
        {
            Receive<CommandArgs>(m => Handle(m));
            Receive<PrintUsage>(m => HandlePrintUsage());
            ReceiveSkylineInstanceMessage<SvcMgrGetServiceInfoSnapshotResponse>("SvcMgrGetServiceInfoSnapshotResponse",
                m => Handle(m.ToSvcMgrGetServiceInfoSnapshotResponse()));
            // A basic return message is treated as the service manager not running, and it ends a
            // pending snapshot wait.
            ReceiveBasicReturnMessage(m => ServiceManagerNotRunningHandler(m));
        }

        public static IActorRef Factory(IUntypedActorContext context)
        {
            return context.ActorOf(Props.Create(() => new StopServiceCommand()));
        }

        private static void HandlePrintUsage()
        {
            DisplayUsage();
            Context.Sender.Tell(new CommandComplete());
        }

        private static void DisplayUsage()
        {
            string[] usage = {
                                "Usage:  kill [options] [* | service_name[.service_group] | guid | PID]",
                                string.Empty,
                                "   default (no params)   Prints this help text",
                                string.Empty,
                                "Options:",
                                string.Empty,
                                "  -9",
                                "                        Forcably kill the process rather than requesting it stop",
                            string.Empty,
                                "  -n, --node <nodeName> | *",
                                "                        Stops the listed services (up to the default instance",
                                "                        count for each service) on node <node_name>.",
                                "                        '*' (asterisk) means stop the listed services on ALL nodes.",
                                string.Empty,
                                "                        If '-n' is not specified, stops services on the current node",
                                "                        (the one on which the command is entered).",
                            string.Empty,
                                "  <service_name>        The name of the service to stop across the",
                                "                        selected nodes.",
                                string.Empty,
                                "  <service_name>.<service_group_name>",
                                "                        Stop instances of the specified 'service_group_name' for ",
                                "                        service 'service_name'",
                                string.Empty,
                                "  <PID>                 The process id of the service to stop.",
                            string.Empty,
                                "  <guid>                The service GUID of the service to stop.",
                                string.Empty,
                                "  -a, *                 Stop ALL services and service groups on the selected node(s)",
                                string.Empty
                            };
            usage.ForEach(x => MessageBus.Console.WriteLine(x));
        }

        /// <summary>
        /// For StopHandled and PrintUsage the command completes at once. For RequestSnapshot
        /// completion waits for the snapshot reply or a basic return message.
        /// </summary>
        private void Handle(CommandArgs commandArgs)
        {
            ParseAction status = ParseCommand(commandArgs);
            switch (status)
            {
                case ParseAction.StopHandled:
                    break;
                case ParseAction.PrintUsage:
                    DisplayUsage();
                    break;
                case ParseAction.RequestSnapshot:
                    // We are waiting for a response message then we can enter service command and respond.
                    _sender = Context.Sender;
                    _snapshotCorrelationId = PublishRequest(new SvcMgrGetServiceInfoSnapshotRequest());
                    return;
            }
            Context.Sender.Tell(new CommandComplete());
        }

        /// <summary>
        /// Parses the arguments and either acts on them now or leaves _processToStop set for a
        /// snapshot reply. Options may appear in any order. The first non-option argument that is
        /// not an integer is taken as a guid or service name, and a nonzero integer becomes the
        /// PID. After a PID, any further non-option argument is rejected.
        /// </summary>
        private ParseAction ParseCommand(CommandArgs commandArgs)
        {
            if (commandArgs.Args.Length == 0)
            {
                return ParseAction.PrintUsage;
            }
            int processId = 0;
            bool kill = false;
            bool stopAllServices = false;
            string nodeName = null;
            string serviceName = null;
            object serviceGuid = null;

            for (var x = 0; x < commandArgs.Args.Length; ++x)
            {
                var arg = commandArgs.Args[x];
                if (arg == "-9")
                {
                    kill = true;
                }
                else if (arg == "-a" || arg == "*")
                {
                    stopAllServices = true;
                }
                else if (arg == "-n"|| arg == "--node")
                {
                    // Next arg is the node name
                    if (++x == commandArgs.Args.Length)
                    {
                        MessageBus.Console.WriteLine("No node name specified for option (-n)");
                        return ParseAction.PrintUsage;
                    }
                    nodeName = commandArgs.Args[x];
                }
                else if (processId == 0)
                {
                    // either a PID, nodeName, or service name
                    if (!int.TryParse(arg, out processId))
                    {
                        Guid guid;
                        if (Guid.TryParse(arg, out guid))
                        {
                            if (serviceGuid != null)
                            {
                                MessageBus.Console.WriteLine("Only one guid can be specified: {0}", arg);
                                return ParseAction.PrintUsage;
                            }
                            serviceGuid = guid;
                        }
                        else
                        {
                            if (serviceName != null)
                            {
                                MessageBus.Console.WriteLine("Only one service can be specified: {0}", arg);
                                return ParseAction.PrintUsage;
                            }
                            serviceName = arg;
                        }
                    }
                }
                else
                {
                    MessageBus.Console.WriteLine("Unexpected argument {0}", arg);
                    return ParseAction.PrintUsage;
                }
            }

            // No -n means the current node; "-n *" becomes null, which the filters and the
            // broadcast read as every node.
            if (string.IsNullOrEmpty(nodeName))
            {
                nodeName = ManagedServiceBase.NodeName;
            }
            else if (nodeName == "*")
            {
                nodeName = null;
            }

            // For example, "kill web" with a cached snapshot that has a non-stopped web instance
            // broadcasts at once. With no snapshot, or no such instance in it, a fresh snapshot is
            // requested first. With "-a" and no name, the broadcast goes out without any lookup.
            if (stopAllServices || serviceName != null)
            {
                if (serviceName != null)
                {
                    if (_lastSnapshot == null || NoMatchingServices(serviceName))
                    {
                        _processToStop = new ProcessToStop(serviceName, nodeName, kill);
                        return ParseAction.RequestSnapshot;
                    }
                }
                StopAllProcesses(serviceName, nodeName, kill);
                return ParseAction.StopHandled;
            }

            // Should have a valid PID or GUID
            if ((processId == 0 && serviceGuid == null) || (processId != 0 && serviceGuid != null))
            {
                MessageBus.Console.WriteLine("Must specify a either a PID or guid, but not both");
                return ParseAction.PrintUsage;
            }

            _processToStop = processId == 0 ? new ProcessToStop((Guid)serviceGuid, nodeName, kill) : new ProcessToStop(processId, nodeName, kill);

            // A unique running match in the cached snapshot is stopped at once. No match, several
            // matches or no snapshot falls back to a fresh snapshot, whose reply is reported by
            // ProcessSnapshot.
            var servicesToStop = FindServicesToStop();
            if (servicesToStop.Count == 1)
            {
                // Look up the service we need to stop
                StopProcess(servicesToStop.First());
                return ParseAction.StopHandled;
            }

            return ParseAction.RequestSnapshot;
        }

        /// <summary>
        /// Returns running services on the pending node (every node when it is null) matching the
        /// pending PID, or else the pending guid; an empty list when no snapshot has been received yet.
        /// </summary>
        private List<ServiceInstanceBase> FindServicesToStop()
        {
            if (_lastSnapshot == null)
            {
                return new List<ServiceInstanceBase>();
            }
            // A null NodeName from "-n *" keeps entries from every node.
            var services = _lastSnapshot.Services.Where(entry => _processToStop.NodeName == null || entry.NodeName == _processToStop.NodeName);
            // ReSharper disable once ConditionIsAlwaysTrueOrFalse - ReSharper can't tell that _processToStop.ProcessId is mutable
            if (_processToStop.ProcessId != 0)
            {
                // A nonzero ProcessId means a PID target; otherwise the target is a guid, compared
                // as a string against the entry's ServiceGuid.
                return
                    services.Where(
                            entry => entry.ProcessId == _processToStop.ProcessId && entry.ServiceState == ServiceState.Running)
                                .ToList();
            }

            return services.Where(
                entry => entry.ServiceGuid == _processToStop.ServiceGuid && entry.ServiceState == ServiceState.Running).ToList();
        }

        /// <summary>
        /// Replies for other or earlier requests are dropped by the correlation check, so only the
        /// pending command is finished.
        /// </summary>
        private void Handle(SvcMgrGetServiceInfoSnapshotResponse response)
        {
            if (_snapshotCorrelationId != response.CorrelationId)
                return;

            _snapshotCorrelationId = null;
            ProcessSnapshot(response);
            _processToStop = null;
            _sender.Tell(new CommandComplete());
            _sender = null;
        }

        /// <summary>
        /// Splits "name.group" at the first dot, so "web.g1" looks for name "web" in group "g1",
        /// while plain "web" uses the default group. Returns true when every snapshot entry differs
        /// in name or group or is Stopped. An empty snapshot gives true.
        /// </summary>
        private bool NoMatchingServices(string serviceName)
        {
            var serviceGroup = SkylineEnvironmentConstants.DefaultServiceGroupName;
            var dot = serviceName.IndexOf(".", StringComparison.OrdinalIgnoreCase);
            if (dot != -1)
            {
                serviceGroup = serviceName.Substring(dot + 1);
                serviceName = serviceName.Substring(0, dot);
            }

            return
                _lastSnapshot.Services.All(
                    s => s.Name != serviceName || s.ServiceGroupName != serviceGroup || s.ServiceState == ServiceState.Stopped);
        }

        private void ProcessSnapshot(SvcMgrGetServiceInfoSnapshotResponse response)
        {
            // The reply replaces the cache before matching, so this command and later ones use the
            // newest state.
            _lastSnapshot = response;

            // If we are stopping a service by name, just find the matching services and stop those
            if (_processToStop.ServiceName != null)
            {
                if (NoMatchingServices(_processToStop.ServiceName))
                {
                    MessageBus.Console.WriteLine("No services named {0} were found.", _processToStop.ServiceName);
                } 
                else
                {
                    // stop the services
                    StopAllProcesses(_processToStop.ServiceName, _processToStop.NodeName, _processToStop.Kill);
                }

                // Name targets end here and skip the PID/guid lookup below.
                return;
            }
            
            var matchingProcesses = FindServicesToStop();
            if (!matchingProcesses.Any())
            {
                if (_processToStop.ProcessId != 0)
                {
                    MessageBus.Console.WriteLine("No services with PID {0} were found.", _processToStop.ProcessId);
                }
                else
                {
                    MessageBus.Console.WriteLine("No services with guid {0} were found.", _processToStop.ServiceGuid);
                }
            }
            else if (matchingProcesses.Count == 1)
            {
                StopProcess(matchingProcesses.First());
            }
            else
            {
                // Several running matches remain after the node filter, so nothing is stopped and
                // the matches are listed with their node names so the user can add -n.
                MessageBus.Console.WriteLine("Services with PID {0} on multiple nodes. Please specify the node name:", _processToStop.ProcessId);
                foreach (var service in matchingProcesses)
                {
                    MessageBus.Console.WriteLine("  {0,-7} {1} on node {2}", _processToStop.ProcessId, service.Name, service.NodeName);
                }
                MessageBus.Console.WriteLine();
            }
        }

        /// <summary>
        /// Reads the pending target, clears it and routes one stop message to the service manager
        /// on the chosen node. The message carries both the PID and the guid string; for a PID
        /// target the guid is null, and for a guid target the PID is 0.
        /// </summary>
        private void StopProcess(ServiceInstanceBase instance)
        {
            var processId = _processToStop.ProcessId;
            var guid = _processToStop.ServiceGuid;
            // With "-n *" the pending node is null, so the matched instance's own node picks the
            // service manager.
            var nodeName = _processToStop.NodeName ?? instance.NodeName;
            var kill = _processToStop.Kill;
            _processToStop = null;
            PublishRoutedMessage(new SvcMgrStopOneServiceRoutedMessage(ManagedServiceBase.GetServiceManager(nodeName), processId, guid, kill));
        }

        /// <summary>
        /// A null or empty serviceName means all services, and a null node means all nodes. For
        /// example, kill=true, "web", "n1" prints "Kill service web on node n1" before the
        /// broadcast.
        /// </summary>
        private void StopAllProcesses(string serviceName, string nodeName, bool kill)
        {
            MessageBus.Console.WriteLine("{0} {1} on {2}", kill ? "Kill" : "Stop", string.IsNullOrEmpty(serviceName) ? "all services" : "service " + serviceName, string.IsNullOrEmpty(nodeName) ? "all nodes" : "node " + nodeName);
            _processToStop = null;
            PublishBroadcast(new SvcMgrStopMultipleServicesBroadcast(serviceName, nodeName, kill));
        }

        /// <summary>
        /// Clears the pending state and replies CommandComplete to the saved sender, so a snapshot
        /// that never comes does not keep the command open.
        /// </summary>
        private void ServiceManagerNotRunningHandler(GenericMessage message)
        {
            // Only a pending snapshot request is ended; a return with none pending is ignored.
            if (_snapshotCorrelationId == null)
                return;

            _snapshotCorrelationId = null;
            _processToStop = null;
            _sender.Tell(new CommandComplete());
            _sender = null;
        }

        #region ProcessToStop Class
        /// <summary>
        /// Holds the target of a stop between parsing and the snapshot reply. Each constructor
        /// fills exactly one of PID, guid or name and leaves the others at 0 or null.
        /// </summary>
        private class ProcessToStop
        {
            public int ProcessId { get; private set; }
            public string ServiceGuid { get; private set; }
            public string NodeName { get; private set; }
            public string ServiceName { get; private set; }
            public bool Kill { get; private set; }

            public ProcessToStop(int processId, string nodeName, bool kill)
            {
                ProcessId = processId;
                ServiceGuid = null;
                NodeName = nodeName;
                ServiceName = null;
                Kill = kill;
            }

            public ProcessToStop(Guid serviceGuid, string nodeName, bool kill)
            {
                ProcessId = 0;
                // The guid is stored as a string because FindServicesToStop compares it against
                // the string-valued entry ServiceGuid.
                ServiceGuid = serviceGuid.ToString();
                NodeName = nodeName;
                ServiceName = null;
                Kill = kill;
            }

            public ProcessToStop(string serviceName, string nodeName, bool kill)
            {
                ProcessId = 0;
                ServiceGuid = null;
                NodeName = nodeName;
                ServiceName = serviceName;
                Kill = kill;
            }
        }
        #endregion
        /// <summary>
        /// The result of ParseCommand, which tells Handle whether to complete now, print usage
        /// first, or wait for a snapshot.
        /// </summary>
        private enum ParseAction
        {
            StopHandled,
            RequestSnapshot,
            PrintUsage
        }
    }
}
