/*
 * Implements the "ps" console command as an actor that reports service processes or, in tree mode,
 * the service manager's actor list. A CommandArgs message is parsed into a
 * ListServicesCommandOptions, a one-line summary of the selection is printed, and one request is
 * published whose correlation id is kept in a field. When the reply with that id arrives, the
 * snapshot is filtered by service and node names, sorted by the chosen keys, and printed as a
 * table; the tree reply is printed line by line. Every path that ends a command tells the sender
 * captured at the start CommandComplete. Handle(CommandArgs) must run before any reply, because
 * the reply handlers read _sender and _options, which it sets.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using Akka.Actor;
using Akka.Util.Internal;
using NationalInstruments.Skyline.AkkaUtilities;
using NationalInstruments.Skyline.AkkaUtilities.ConsoleShell;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServiceManagerShell;
using NationalInstruments.Skyline.SkylineMessageLibrary;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;
using Console = NationalInstruments.Skyline.MessageBus.Console;

namespace NationalInstruments.Skyline.ServiceManagerShell
{

    /// <summary>
    /// Command for showing the status of service processes
    /// </summary>
    [ConsoleCommand(
        Name = "ps",
        ShortDescription = "Show status of service processes on one or more nodes",
        HasPrintUsage = true)]
    public class ListServicesCommand : SkylineReceiveActor
    {
        /// <summary>
        /// Passed to the base constructor as this actor's module name.
        /// </summary>
        private static readonly string ModuleName = "ListServicesCommand";

        /// <summary>
        /// Reply target for CommandComplete, set when a command arrives; reply handlers run on
        /// later messages whose Context.Sender is not the console, so they use this field instead.
        /// </summary>
        IActorRef _sender;
        /// <summary>
        /// Correlation id of the pending snapshot request, or null when none is pending; cleared
        /// once handled so a repeated or late reply is ignored.
        /// </summary>
        private string _snapshotCorrelationId;
        /// <summary>
        /// Same role as the snapshot id, for the actor-tree request; only one of the two is set per
        /// command.
        /// </summary>
        private string _actorTreeCorrelationId;
        /// <summary>
        /// Options of the latest command, read by SortAndFilterList when the snapshot reply
        /// arrives.
        /// </summary>
        private ListServicesCommandOptions _options;

        /// <summary>
        /// Creates a new instance of <see cref="ListServicesCommand"/>
        /// </summary>
        public ListServicesCommand() : base(ModuleName)
        {
            // A CommandArgs message starts a full run; PrintUsage only prints help and completes
            // at once.
            Receive<CommandArgs>(m => Handle(m));
            Receive<PrintUsage>(m => HandlePrintUsage());
            // Replies come in as named Skyline instance messages and are converted to their typed
            // form before handling.
            ReceiveSkylineInstanceMessage<SvcMgrGetServiceInfoSnapshotResponse>("SvcMgrGetServiceInfoSnapshotResponse", m => Handle(m.ToSvcMgrGetServiceInfoSnapshotResponse()));
            ReceiveSkylineInstanceMessage<SvcMgrGetActorTreeResponse>("SvcMgrGetActorTreeResponse", m => Handle(m.ToSvcMgrGetActorTreeResponse()));
            // Requests handed back by the bus go to ServiceManagerNotRunningHandler so a pending
            // command can still complete.
            ReceiveBasicReturnMessage(m => ServiceManagerNotRunningHandler(m));
        }

        /// <summary>
        /// Factory method for creating an instance of <see cref="ListServicesCommand"/>
        /// </summary>
        /// <returns><see cref="ListServicesCommand"/></returns>
        public static IActorRef Factory(IUntypedActorContext context)
        {
            // Creates the command as a child of the given context.
            return context.ActorOf(Props.Create(() => new ListServicesCommand()));
        }

        /// <summary>
        /// Nothing is awaited here, so the current Context.Sender can be answered directly without
        /// using _sender.
        /// </summary>
        private static void HandlePrintUsage()
        {
            DisplayUsage();

            Context.Sender.Tell(new CommandComplete());
        }

        /// <summary>
        /// Shared by the PrintUsage message and the "-?"-free PrintUsage option path in Handle;
        /// writes each help line through the MessageBus Console alias.
        /// </summary>
        private static void DisplayUsage()
        {
            new List<string>
                               {
                                   "Usage: ps [ -n|--node <node_name> ... ] [ -o|--order <option-list> ] [<service_name> ... ]",
                                   "       ps -t|--tree",
                                   "",
                                   "       Default (no params) prints all services on all nodes.",
                                   "",
                                   "  -n, --node <nodeName>",
                                   "        Show services currently running on the listed node.",
                                   "",
                                   "        May be specified multiple times to show services",
                                   "        on multiple nodes.",
                                   "",
                                   "        If '-n' is not specified, shows services on all nodes",
                                   "",
                                   "  -o, --order <option-list>",
                                   "        Order the service list by the specified fields in the",
                                   "        comma-separated option list.  Valid options, below:",
                                   "",
                                   "          name - Service Name",
                                   "          node - Node Name",
                                   "          pid - Process ID",
                                   "          state - Service State",
                                   "",
                                   "  <service_name>",
                                   "        One or more service names.  Service names are",
                                   "        case-sensitive.",
                                   "",
                                   "  -t, --tree",
                                   "        An internal ServiceManager diagnostic tool",
                                   "",
                                   "Examples:",
                                   "",
                                   " ps",
                                   "      Show all services on all nodes ",
                                   "",
                                   " ps -n node1 -n node2 Smtp FileIngestion",
                                   "      Show all instance of the 'Smtp' and 'FileIngestion' services",
                                   "      running on both 'node1' and 'node2'",
                                   "",
                                   " ps ServiceAbc",
                                   "      Show instances of 'ServiceAbc' running on any node",
                                   "",
                                   " ps ServiceDef AaBbbbbCccc",
                                   "      Show instances of both 'ServiceDef' and 'AaBbbbbCccc' running on any node",
                                   "",
                                   " ps -o node,name",
                                   "      Show all service running on all nodes, sorted by node first, then by name",
                                   "",
                               }
                                .ForEach(Console.WriteLine);
        }

        /// <summary>
        /// Result of ParseArguments; ParseError with ErrorString marks a rejected command, and
        /// AllNodes and AllServices are only set by SanityCheckOptions when the matching list
        /// stayed empty.
        /// </summary>
        private class ListServicesCommandOptions
        {
            public string ErrorString { get; set; }
            public bool ParseError { get; set; }
            public bool PrintUsage { get; set; }
            public bool AllNodes { get; set; }
            /// <summary>
            /// The setter is private, so callers fill the list through Add rather than replacing
            /// it.
            /// </summary>
            public List<string> NodeNames { get; private set; }
            public bool AllServices { get; set; }
            public List<string> ServiceNames { get; private set; }
            public bool ActorTree { get; set; }
            /// <summary>
            /// Holds only "name", "node", "pid" or "state", in the order the sort keys are applied.
            /// </summary>
            public List<string> OrderBy { get; private set; }

            public ListServicesCommandOptions()
            {
                ErrorString = string.Empty;
                ParseError = false;
                PrintUsage = false;
                AllNodes = false;
                NodeNames = new List<string>();
                AllServices = false;
                ServiceNames = new List<string>();
                ActorTree = false;
                OrderBy = new List<string>();
            }
        }


        /// <summary>
        /// Parses, then ends at once on a parse error or usage request; otherwise fills in default
        /// ordering, prints the selection, stores the options and publishes exactly one request.
        /// </summary>
        private void Handle(CommandArgs command)
        {
            // Get sender before going async
            _sender = Context.Sender;

            // ParseArguments stops at the first error, so the message printed below describes only
            // that first problem.
            ListServicesCommandOptions options = ParseArguments(command.Args);

            // No request is published on a parse error, so CommandComplete must be sent here or
            // the console would keep waiting.
            if (options.ParseError)
            {
                Console.WriteLine(string.Empty);
                Console.WriteLine("Error: {0}", options.ErrorString);
                Console.WriteLine(string.Empty);
                Console.WriteLine("Enter 'help ps' for usage and detailed options");
                Console.WriteLine();
                _sender.Tell(new CommandComplete());
                return;
            }

            if (options.PrintUsage)
            {
                DisplayUsage();

                _sender.Tell(new CommandComplete());
                return;
            }

            // Without "-o" the list is sorted by state, then name; "ps -o node" sorts by node
            // only, with no defaults added.
            if (!options.OrderBy.Any())
            {
                options.OrderBy.Add("state");
                options.OrderBy.Add("name");
            }

            // Prints before the request goes out, so the summary shows even if no reply ever
            // arrives.
            ShowOptionsSelected(options);

            // Stored before publishing so the snapshot handler sees the options of this command.
            _options = options;

            // Tree mode publishes only the actor-tree request; the filtering and ordering options
            // play no part in it.
            if (options.ActorTree)
            {
                _actorTreeCorrelationId = PublishRequest(new SvcMgrGetActorTreeRequest());
                return;
            }
            // The id returned by PublishRequest is what the snapshot handler compares against each
            // reply.
            _snapshotCorrelationId = PublishRequest(new SvcMgrGetServiceInfoSnapshotRequest());
        }

        /// <summary>
        /// Prints one row per filtered and sorted service instance, then totals, then completes the
        /// command; replies with any other correlation id are dropped.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private void Handle(SvcMgrGetServiceInfoSnapshotResponse response)
        {
            if (_snapshotCorrelationId != response.CorrelationId)
            {
                return;
            }

            // Cleared first so a second copy of the same reply returns early at the check above.
            _snapshotCorrelationId = null;

            // Filtering and sorting use the options stored by Handle(CommandArgs).
            var list = SortAndFilterList(response.Services);

            Console.WriteLine();
            // Header widths line up with the format string below: 7 for PID, 10 for node, 25 for
            // service name, 13 for state, 14 for start time.
            Console.WriteLine(" PID     NodeName   ServiceName               RunState      Started           Stopped");
            Console.WriteLine(" ---------------------------------------------------------------------------------------------");

            list.ForEach(
                entry =>
                    {
                        // A non-default group is appended to the name, so "Smtp" in group "G2"
                        // prints as "Smtp.G2", while an empty or default group prints just "Smtp".
                        string serviceName = entry.Name;

                        if (!string.IsNullOrEmpty(entry.ServiceGroupName) &&
                            entry.ServiceGroupName != SkylineEnvironmentConstants.DefaultServiceGroupName)
                        {
                            serviceName += "." + entry.ServiceGroupName;
                        }

                        // Month, day and 24-hour time, shown in local time; no year is printed.
                        string launchTimeFormat = "MM/dd HH:mm:ss";

                        // Widths are minimums with left alignment, so a node name longer than 10
                        // characters pushes the later columns to the right for that row.
                        var outputString = string.Format(" {0,-7} {1,-10} {2,-25} {3,-13} {4,-14}",
                            entry.ProcessId,
                            entry.NodeName,
                            serviceName,
                            entry.ServiceState,
                            entry.LaunchTime.ToLocalTime().ToString(launchTimeFormat));

                        // Tack on stop time.

                        if (entry.ServiceState == ServiceState.Stopped)
                        {
                            // Only stopped instances get a Stopped column, so running rows end
                            // after the start time.
                            outputString += string.Format("    {0}", entry.StopTime.ToLocalTime().ToString(launchTimeFormat));
                        }
                        Console.WriteLine(outputString);
                    });

            Console.WriteLine();
            // Totals count response.Services, the whole snapshot, so they include instances hidden
            // by the name and node filters.
            Console.WriteLine("  {0,-7} Service Instances", response.Services.Count);
            Console.WriteLine("  {0,-7} Live", response.Services.Count(s => s.ServiceState == ServiceState.Running));
            Console.WriteLine("  {0,-7} Stopped", response.Services.Count(s => s.ServiceState == ServiceState.Stopped));
            Console.WriteLine();

            // CommandComplete is sent only after a matching reply is handled, or after the bus
            // hands the request back because no service manager took it.
            _sender.Tell(new CommandComplete());
        }

        /// <summary>
        /// Prints each actor entry on its own line and completes, but only for the reply matching
        /// the pending actor-tree request.
        /// </summary>
        private void Handle(SvcMgrGetActorTreeResponse response)
        {
            if (_actorTreeCorrelationId != response.CorrelationId)
            {
                return;
            }

            // Cleared so a duplicate reply is ignored and cannot send a second CommandComplete.
            _actorTreeCorrelationId = null;

            foreach (var actorInfo in response.ActorList)
            {
                Console.WriteLine(actorInfo);
            }

            _sender.Tell(new CommandComplete());
        }

        /// <summary>
        /// Ends a pending request when no service manager can answer, so the console is not left
        /// waiting for a reply.
        /// </summary>
        private void ServiceManagerNotRunningHandler(GenericMessage message)
        {
            // With nothing pending, for example after a reply already completed the command, the
            // returned message is ignored so CommandComplete is not sent twice.
            if (_snapshotCorrelationId == null && _actorTreeCorrelationId == null)
                return;

            // Both ids are cleared so any later reply to the abandoned request fails its
            // correlation check.
            _snapshotCorrelationId = null;
            _actorTreeCorrelationId = null;
            _sender.Tell(new CommandComplete());
        }


        /// <summary>
        /// Exact, case-sensitive set of sort keys; also listed in the error message when a
        /// directive is rejected, so "Name" is refused.
        /// </summary>
        private static readonly HashSet<string> ValidOrderByDirectives = new HashSet<string>
                                                                     {
                                                                         "name", "node", "pid", "state"
                                                                     };
        /// <summary>
        /// Walks the tokens once, left to right, consuming the value after "-n" or "-o"; the first
        /// error stops the loop, and only a clean parse reaches SanityCheckOptions.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private ListServicesCommandOptions ParseArguments(ImmutableArray<string> args)
        {
            var listOptions = new ListServicesCommandOptions();

            // Allows a single "-o" per command; a second one is an error.
            var orderByParsed = false;
            // Set only when a tree flag is accepted; afterwards "-n", "-o" and any other token
            // fail through CheckNoMoreTokens, while a repeated "-t" is still accepted.
            var starTokenParsed = false;
            // Once a service name is seen, "-n", "-o" and "-t" are refused, so "ps Smtp -n node1"
            // fails while "ps -n node1 Smtp" works.
            var serviceNameListStarted = false;

            for (var i = 0; i < args.Length; i++)
            {
                var argToken = args[i];

                // The service-name check runs first, so its message wins when both conditions
                // hold.
                bool EarlyExitIfTokensCannotBeServiceNames()
                {
                    return CheckOnlyAcceptingServiceNames(listOptions, serviceNameListStarted, argToken) ||
                           CheckNoMoreTokens(listOptions, starTokenParsed, argToken);
                }

                void SetParseErrorTo(bool errorVal)
                {
                    listOptions.ParseError = errorVal;
                }

                // Options match exactly and case-sensitively; anything else falls to the default
                // branch.
                switch (argToken)
                {
                    case "-t":
                    case "--tree":
                        {
                            if (CheckOnlyAcceptingServiceNames(listOptions, serviceNameListStarted, argToken))
                            {
                                break;
                            }

                            // AllServices and AllNodes are still false during parsing, so in
                            // effect any earlier node name, service name or order directive blocks
                            // tree mode, as in "ps -n node1 -t".
                            if (listOptions.AllServices || listOptions.ServiceNames.Any() || listOptions.AllNodes || listOptions.NodeNames.Any() || listOptions.OrderBy.Any())
                            {
                                listOptions.ErrorString = "Cannot specify '--tree' along with node names, service names, order directives";
                                SetParseErrorTo(true);
                                break;
                            }
                            starTokenParsed = true;
                            listOptions.ActorTree = true;
                            break;
                        }
                    case "-n":
                    case "--node":
                        // Get the next token after this one, it is the node to view
                        {
                            if (EarlyExitIfTokensCannotBeServiceNames())
                            {
                                break;
                            }

                            // The length test runs first so args[i + 1] is always in range; "ps
                            // -n" and "ps -n -o name" both fail here.
                            if (i == args.Length - 1 || args[i + 1].StartsWith("-", StringComparison.Ordinal))
                            {
                                listOptions.ErrorString = "No node name specified for option (-n)";
                                SetParseErrorTo(true);
                                break;
                            }

                            // Skips past the node name so it is not read again as a service name;
                            // a repeated node name is added again.
                            i++;
                            listOptions.NodeNames.Add(args[i]);
                            break;
                        }
                    case "-o":
                    case "--order":
                        // Get the next token it is the directive list
                        {
                            if (EarlyExitIfTokensCannotBeServiceNames())
                            {
                                break;
                            }

                            if (orderByParsed)
                            {
                                listOptions.ErrorString = "Only one 'order' option may be specified.";
                                SetParseErrorTo(true);
                                break;
                            }

                            // Same guard as for "-n": the directive list must exist and must not
                            // look like an option.
                            if (i == args.Length - 1 || args[i + 1].StartsWith("-", StringComparison.Ordinal))
                            {
                                listOptions.ErrorString = "No order selection specified for option (-o)";
                                SetParseErrorTo(true);
                                break;
                            }

                            // Consumes the directive list so it is not treated as a service name.
                            i++;

                            // A bad list may leave earlier valid directives in OrderBy, but the
                            // error ends parsing and Handle prints the error without using them.
                            if (!ParseOrderByDirectives(listOptions, args[i]))
                            {
                                listOptions.ErrorString =
                                    string.Format("Invalid 'order-by' option.  Valid options are: {0}",
                                        ValidOrderByDirectives.Join(", "));
                                SetParseErrorTo(true);
                            }
                            // Set even when the directives were rejected; the loop stops on that
                            // error anyway.
                            orderByParsed = true;
                            break;
                        }
                    // Plain tokens become service names; after a tree flag every such token is an
                    // error.
                    default:
                        {
                            // default case is either a show all marker '*' or
                            // a list of service names.  However we need
                            // to handle the cases where there are arguments
                            // that start with '-'.  That is an InvalidArgument
                            if (CheckNoMoreTokens(listOptions, starTokenParsed, argToken))
                            {
                                break;
                            }

                            // Unknown option-like tokens, such as "--nodes", are rejected rather
                            // than taken as service names.
                            if (argToken.StartsWith("-", StringComparison.Ordinal))
                            {
                                if (CheckNoMoreTokens(listOptions, starTokenParsed, argToken))
                                {
                                    break;
                                }
                                listOptions.ParseError = true;
                                listOptions.ErrorString = string.Format("Invalid argument '{0}' for command", argToken);
                                break;
                            }
                            // Each accepted service name locks out further options.
                            AddServiceOrServiceGroup(listOptions, argToken);
                            serviceNameListStarted = true;
                            break;
                        }
                }
                // Stops at the first error so its ErrorString is not overwritten by a later token.
                if (listOptions.ParseError)
                {
                    break;
                }
            }

            // Empty name lists are turned into "all" flags only for a successful parse.
            if (!listOptions.ParseError)
            {
                return SanityCheckOptions(listOptions);
            }
            return listOptions;
        }


        /// <summary>
        /// Records an error naming the token and returns true when an option appears after service
        /// names; returns false and changes nothing otherwise.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private bool CheckOnlyAcceptingServiceNames(ListServicesCommandOptions listOptions, bool onlyServiceNames, string token)
        {
            if (onlyServiceNames)
            {
                listOptions.ParseError = true;
                listOptions.ErrorString = string.Format("Option '{0}' entered where only service names are valid.", token);
                return true;
            }
            return false;
        }


        /// <summary>
        /// Splits on commas with no trimming and keeps valid keys in the given order, stopping at
        /// the first invalid one; "node,name" gives node then name, while "node, name" fails on "
        /// name" and "node,,name" fails on the empty entry.
        /// </summary>
        private static bool ParseOrderByDirectives(ListServicesCommandOptions options, string args)
        {
            var success = true;
            foreach (var s in args.Split(","))
            {
                if (ValidOrderByDirectives.Contains(s))
                {
                    options.OrderBy.Add(s);
                }
                else
                {
                    success = false;
                    break;
                }
            }
            return success;
        }

        /// <summary>
        /// A token with no dot or exactly one dot is added as given; "a.b.c" splits into three
        /// parts and is rejected, while "a." splits into "a" and an empty part and is accepted.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private static void AddServiceOrServiceGroup(ListServicesCommandOptions options, string token)
        {
            // '.' is an invalid character for both service names and service group names
            // Only a single '.' may be included in the service token
            if (token.Contains(".") && token.Split(".").Length != 2)
            {
                options.ParseError = true;
                options.ErrorString =
                    string.Format(
                        "Service name {0} contains multiple '.' characters.  Service names may contain only up to one '.' to separate the service name from the service group name.",
                        token);
                return;
            }

            // Duplicates are kept, which duplicates rows in SortAndFilterList's join.
            options.ServiceNames.Add(token);
        }

        /// <summary>
        /// Records an error naming the token and returns true when a tree flag was already parsed;
        /// returns false and changes nothing otherwise.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private static bool CheckNoMoreTokens(ListServicesCommandOptions listOptions, bool noMoreTokens, string token)
        {
            if (noMoreTokens)
            {
                listOptions.ParseError = true;
                listOptions.ErrorString = string.Format("{0} entered after '*' for service names. No more service names permitted.", token);
                return true;
            }
            return false;
        }

        /// <summary>
        /// An empty list means no filter on that field, so "ps" with no arguments selects every
        /// service on every node.
        /// </summary>
        private static ListServicesCommandOptions SanityCheckOptions(ListServicesCommandOptions options)
        {
            if (!options.ServiceNames.Any())
            {
                options.AllServices = true;
            }

            if (!options.NodeNames.Any())
            {
                options.AllNodes = true;
            }
            return options;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private static void ShowOptionsSelected(ListServicesCommandOptions options)
        {
            // With no arguments this prints "Show All Services On All Nodes Ordered by [ state,
            // then by name ]"; tree mode prints only "Show Actor Tree".
            var sb = new StringBuilder("Show");

            if (options.ActorTree)
            {
                sb.Append(" Actor Tree");
            }
            else
            {
                if (options.AllServices)
                {
                    sb.Append(" All Services");
                }
                else if (options.ServiceNames.Any())
                {
                    // With "ps -n node1 Smtp" this adds " Services [ Smtp ]" and then " On Nodes [
                    // node1 ]".
                    sb.AppendFormat(" Services [ {0} ]", options.ServiceNames.Join(", "));
                }

                if (options.AllNodes)
                {
                    sb.Append(" On All Nodes");
                }
                else
                {
                    sb.AppendFormat(" On Nodes [ {0} ]", options.NodeNames.Join(", "));
                }

                sb.AppendFormat(" Ordered by [ {0} ]", options.OrderBy.Join(", then by "));
            }

            Console.WriteLine(sb.ToString());
            Console.WriteLine();
        }

        /// <summary>
        /// Narrows the snapshot by service names, then by node names, then sorts by each key in
        /// _options.OrderBy; an empty OrderBy would leave the filtered order unchanged.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private List<ServiceInstanceBase> SortAndFilterList(IEnumerable<ServiceInstanceBase> services)
        {
            var l = new List<ServiceInstanceBase>();

            // First filter for specific service names
            if (!_options.AllServices)
            {
                // This is an inner join on Name, so a service entered twice produces its matching
                // instances twice. A token of the form "name.group" joins on its name and keeps
                // only the instances of that group.
                var filteredList = services
                    .Join(_options.ServiceNames, firstItem => firstItem.Name, secondItem => secondItem.Split('.')[0],
                        (firstItem, secondItem) => new {firstItem, secondItem})
                    .Where(t => !t.secondItem.Contains('.') || t.secondItem == t.firstItem.Name + "." + t.firstItem.ServiceGroupName)
                    .Select(t => t.firstItem).ToList();
                // The join keeps the snapshot's order, so rows follow the order of
                // response.Services until sorting.
                l.AddRange(filteredList);
            }
            else
            {
                l.AddRange(services);
            }

            // Then filter for specific node names
            if (!_options.AllNodes)
            {
                // Inner join on exact node name, so "-n node1 -n node1" lists every node1 instance
                // twice, and an unknown node name matches nothing.
                l = l
                    .Join(_options.NodeNames, firstItem => firstItem.NodeName, secondItem => secondItem, (firstItem, secondItem) => new {firstItem, secondItem})
                    .Select(t => t.firstItem)
                    .ToList();
            }

            // Then sort the list as specified in the options
            if (_options.OrderBy.Any())
            {
                // The first key uses OrderBy and every later key uses ThenBy, so with "state,name"
                // rows are grouped by state and sorted by name within each state.
                var first = true;
                // The list is wrapped as a queryable so the OrderBy and ThenBy results, both
                // IOrderedQueryable, can be assigned back to the same variable.
                IOrderedQueryable<ServiceInstanceBase> q = new EnumerableQuery<ServiceInstanceBase>(l);

                foreach (var orderBy in _options.OrderBy)
                {
                    switch (orderBy)
                    {
                        case "name":
                            {
                                q = first ? q.OrderBy(s => s.Name) : q.ThenBy(s => s.Name);
                                break;
                            }
                        case "node":
                            {
                                q = first ? q.OrderBy(s => s.NodeName) : q.ThenBy(s => s.NodeName);
                                break;
                            }
                        case "pid":
                            {
                                q = first ? q.OrderBy(s => s.ProcessId) : q.ThenBy(s => s.ProcessId);
                                break;
                            }
                        case "state":
                            {
                                // Sorts by the enum value of ServiceState, not by the name printed
                                // in the table.
                                q = first ? q.OrderBy(s => s.ServiceState) : q.ThenBy(s => s.ServiceState);
                                break;
                            }
                        default:
                            {
                                // ParseOrderByDirectives only admits the four keys above, so
                                // reaching this branch means OrderBy held something the parser
                                // never accepted.
                                throw new SkylineException(string.Format("Should not have passed parsing: {0}", orderBy));
                            }
                    }
                    // After the first key every later one refines the order instead of replacing
                    // it.
                    first = false;
                }
                // The sort is only performed here, when the query is turned into a list.
                l = q.ToList();
            }
            return l;
        }
    }
}
