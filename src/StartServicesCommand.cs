using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using Akka.Actor;
using Akka.Util.Internal;
using NationalInstruments.Skyline.AkkaUtilities;
using NationalInstruments.Skyline.AkkaUtilities.ConsoleShell;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.ServiceManagerShell
{
    /// <summary>
    /// Parse result for one "start" command. ErrorString is only meaningful when ParseError is
    /// true.
    /// </summary>
    internal class Options
    {
        public string ErrorString { get; set; }
        public bool ParseError { get; set; }
        public bool PrintUsage { get; set; }

        public bool AllNodes { get; set; }
        /// <summary>
        /// Filled from repeated "-n" options. When none is given and "*" is not used, it defaults
        /// to the current node.
        /// </summary>
        public List<string> NodeNames { get; set; }

        public bool AllServices { get; set; }
        public List<string> ServiceNames { get; set; }

        /// <summary>
        /// 0 means not specified. Otherwise it is in 1..256.
        /// </summary>
        public int Count { get; set; }

        public Options()
        {
            ErrorString = string.Empty;

            ParseError = false;
            PrintUsage = false;

            AllNodes = false;
            NodeNames = new List<string>();

            AllServices = false;
            ServiceNames = new List<string>();

            Count = 0;
        }
    }

    /// <summary>
    /// Starts services from the Skyline command shell.
    /// </summary>
    [ConsoleCommand(Name = "start", ShortDescription = "Start services on one or more nodes", HasPrintUsage = true)]
    public class StartServicesCommand : SkylineReceiveActor
    {
        #region Fields
        
        /// <summary>
        /// Name of this module as it is written to console/diagnostic messages.
        /// </summary>
        private static readonly string ModuleName = typeof(StartServicesCommand).Name;
        #endregion

        #region constructors
        /// <summary>
        /// Constructs an instance of the <see cref="StartServicesCommand"/> class.
        /// </summary>
        public StartServicesCommand()
            : base(ModuleName)
        {
            // CommandArgs carries the user's tokens. PrintUsage comes from the shell's help
            // request.
            base.Receive<CommandArgs>(m => Handle(m));

            base.Receive<PrintUsage>(m => HandlePrintUsage());
        }
        #endregion constructors

        #region Methods

        /// <summary>
        /// Creator factory used to create message interpreters.
        /// </summary>
        /// <param name="context">the context creating the actor.</param>
        public static IActorRef Factory(IUntypedActorContext context)
        {
            // Each call creates a new child actor under the given context.
            return context.ActorOf(Props.Create(() => new StartServicesCommand()));
        }

        /// <summary>
        /// Called when a PrintUsage message is received by this actor.
        /// </summary>
        private static void HandlePrintUsage()
        {
            DisplayUsage();

            // This method is static, so the sender is read from Context rather than from the
            // instance's Sender property.
            Context.Sender.Tell(new CommandComplete());
        }

        /// <summary>
        /// Receives and processes a <see cref="CommandArgs"/> parent command containing the arguments for this command.
        /// </summary>
        /// <param name="command">Object containing the the parent command with the command arguments.</param>
        private void Handle(CommandArgs command)
        {
            // ParseArguments always returns an Options object. Exactly one of three outcomes
            // follows: an error, usage, or a broadcast.
            Options options = ParseArguments(command.Args);

            // Errors are checked before PrintUsage. An empty argument list sets only PrintUsage,
            // so it never shows an error.
            if (options.ParseError)
            {
                MessageBus.Console.WriteLine(string.Empty);
                MessageBus.Console.WriteLine("Error: {0}", options.ErrorString);

                MessageBus.Console.WriteLine(string.Empty);
                MessageBus.Console.WriteLine("Enter 'help start' for usage and detailed options");

                MessageBus.Console.WriteLine();

                // Send a CommandComplete message to the parent.
                Sender.Tell(new CommandComplete());

                return;
            }

            if (options.PrintUsage)
            {
                DisplayUsage();
                Sender.Tell(new CommandComplete());
                return;
            }

            // Show the set of options
            ShowOptionsSelected(options);

            // Sends the lists and Count exactly as parsed. A Count of 0 means that no "-c" was
            // given.
            SvcMgrStartServicesBroadcast start = new SvcMgrStartServicesBroadcast(options.AllNodes,
                options.NodeNames, options.AllServices, options.ServiceNames, options.Count);
           
            // The request is fire-and-forget. No reply from the service manager is awaited before
            // the shell is told the command is complete.
            base.PublishBroadcast(start);
          
            Sender.Tell(new CommandComplete());
        }

        /// <summary>
        /// Parses a command line arguments and returns the resulting Options.
        /// </summary>
        /// <param name="args">A list of arguments as string tokens.</param>
        /// <returns>An Options object containing the parsed options.</returns>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private Options ParseArguments(ImmutableArray<string> args)
        {
            Options options = new Options();

            // A bare "start" prints usage. It is not treated as an error.
            if (args.Length == 0)
            {
                options.PrintUsage = true;
                return options;
            }

            int idx = 0;
            // Keeping the last index lets the option cases tell whether a value token follows.
            int lastTokenIndex = args.Length - 1;
            bool onlyServiceNames = false;
            bool noMoreTokens = false;

            while (idx <= lastTokenIndex)
            {
                switch (args[idx])
                {
                    // Target node(s) specification
                    case "-n":
                    case "--node":
                        if (CheckNoMoreTokens(options, noMoreTokens, args[idx])    // Have we seen a "*"?
                            || CheckOnlyAcceptingServiceNames(options, onlyServiceNames, args[idx]))  // Are we still accepting -n and -c ?
                        {
                            break;
                        }

                        // A value is missing when the option is the last token or the next token
                        // starts with "-". This means "-c -5" is reported as a missing count
                        // rather than an out-of-range one, and node names that begin with "-"
                        // cannot be given.
                        if ((idx == lastTokenIndex)
                            || (args[idx + 1].StartsWith("-", StringComparison.Ordinal)))
                        {
                            options.ErrorString = "No node name specified for option (-n)";
                            options.ParseError = true;
                            break;
                        }

                        // Consumes the option's value, so the "++idx" at the end of the loop moves
                        // past both tokens.
                        ++idx;

                        // "-n *" selects every node. Named nodes from other "-n" options stay in
                        // NodeNames, and both are broadcast together.
                        if (args[idx] == "*")
                        {
                            options.AllNodes = true;
                        }
                        else
                        {
                            options.NodeNames.Add(args[idx]);
                        }

                        break;

                    // Number of instances specification
                    case "-c":
                    case "--count":
                        if (CheckNoMoreTokens(options, noMoreTokens, args[idx])    // Have we seen a "*"?
                            || CheckOnlyAcceptingServiceNames(options, onlyServiceNames, args[idx]))  // Are we still accepting -n and -c ?
                        {
                            break;
                        }

                        if ((idx == lastTokenIndex)
                            || (args[idx + 1].StartsWith("-", StringComparison.Ordinal)))
                        {
                            options.ErrorString = "No count specified for option (-c)";
                            options.ParseError = true;
                            break;
                        }

                        // Consumes the count token, so the end-of-loop increment skips it.
                        ++idx;

                        int count;
                        // Only 1..256 is accepted. Count stays 0 when "-c" is absent, and that 0
                        // is what tells the broadcast to use each service's default instance
                        // count. If "-c" is repeated, the last valid value wins.
                        if (!int.TryParse(args[idx], out count)
                            || (count < 1)
                            || (count > 256))
                        {
                            options.ErrorString = "Count must be an integer in the range 1..256 for option (-c)";
                            options.ParseError = true;
                            break;
                        }

                        options.Count = count;
                        break;

                    // "*" means start ALL--autostart--services and service groups on the selected nodes.
                    case "*":
                        if (CheckNoMoreTokens(options, noMoreTokens, args[idx]))    // Have we already seen a "*"?
                        {
                            break;
                        }

                        // Ok, "*" this is (re)ally a wildcard
                        options.AllServices = true;
                        // After a bare "*", any later token is an error, including options. So
                        // "start * -n Node1" fails, while "start -n Node1 *" works. The "*" in "-n
                        // *" never reaches this case because the node case has already consumed it
                        // as the node value.
                        noMoreTokens = true;
                        break;

                    // Anything else is either a service name or an unknown option
                    default:
                        if (CheckNoMoreTokens(options, noMoreTokens, args[idx]))    // Have we seen a "*"?
                        {
                            break;
                        }

                        // Tokens without a leading "-" are service names. A token with a leading
                        // "-" that matched no case above is an unknown option.
                        if (!args[idx].StartsWith("-", StringComparison.Ordinal))
                        {
                            AddServiceOrServiceGroup(options, args[idx]);
                            break;
                        }

                        // Repeats the earlier checks before declaring the option unknown, so a
                        // guard error keeps its more specific message.
                        if (CheckOnlyAcceptingServiceNames(options, onlyServiceNames, args[idx])
                            || CheckNoMoreTokens(options, noMoreTokens, args[idx]))
                        {
                            break;
                        }

                        options.ParseError = true;
                        options.ErrorString = $"Invalid argument '{args[idx]}' for command";
                        break;
                }

                //_Something_ is wrong (that we know about), stop processing
                if (options.ParseError)
                {
                    break;
                }

                ++idx;
            }

            // Don't sanity check options if we haven't successfully parsed them in the first place
            if (options.ParseError)
            {
                return options;
            }

            // Make sure we have everything we need
            return SanityCheckOptions(options);
        }

        /// <summary>
        /// Add one service or one service group as specified in the command
        /// </summary>
        /// <param name="options"></param>
        /// <param name="token"></param>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private void AddServiceOrServiceGroup(Options options, string token)
        {
            // "svc" and "svc.grp" pass because they split into at most two parts. "a.b.c" splits
            // into three and is rejected. Inputs like ".grp" or "svc." still split into exactly
            // two parts, so they are passed through as they stand.
            if (token.Contains(".")                 // Quick check to see if we _might_ have a service group
                && token.Split(".").Length != 2)        // More thorough check to determine if we _do_ have a serv grp.
            {
                // Had a "." but not exactly one "." to split one service name w/ "." from one service group name.
                options.ParseError = true;
                options.ErrorString = $"Service name {token} contains multiple '.' characters.  Service " +
                                      "names may contain only up to one '.' to separate the service name from the " +
                                      "service group name.";

                return;
            }

            // Default, or has <service_name>.<service_group_name> specified.  
            // Either way, let the Service Manager deal with the service name.
            options.ServiceNames.Add(token);
        }

        /// <summary>
        /// Helper routine for when we care if we're still accepting -n and -c, or previously
        /// have found a "*" and accept no more tokens at all.
        /// </summary>
        /// <param name="options"></param>
        /// <param name="onlyServiceNames"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private bool CheckOnlyAcceptingServiceNames(Options options, bool onlyServiceNames, string token)
        {
            // Disallow -n and -c after a *
            if (onlyServiceNames)
            {
                options.ParseError = true;
                options.ErrorString = $"Option '{token}' entered where only service names are valid.";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Helper routine to check if we've seen a "*" and we're not accepting any more tokens
        /// for a "start all" type of command, e.g. Don't accept ServiceName after an "*"
        /// </summary>
        /// <param name="options"></param>
        /// <param name="noMoreTokens"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private static bool CheckNoMoreTokens(Options options, bool noMoreTokens, string token)
        {
            // Disallow setting anything after an *
            if (noMoreTokens)
            {
                options.ParseError = true;
                options.ErrorString = $"{token} entered after '*' for service names. No more service names permitted.";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Does a little sanity checking to make sure all the bases are covered.
        /// </summary>
        /// <param name="options">Options to sanity check</param>
        /// <returns>Sanitized options</returns>
        private static Options SanityCheckOptions(Options options)
        {
            // A service selection is required, but a node selection is not. The nodes fall back to
            // the current node below.
            if (!options.ServiceNames.Any() && !options.AllServices)
            {
                options.ParseError = true;
                options.ErrorString = "No services to start were specified";
            }

            // Runs even after the service error above. That is harmless, because Handle stops on
            // ParseError before the options are used.
            if (!options.NodeNames.Any() && !options.AllNodes)
            {
                // Use localhost/current node
                options.NodeNames.Add(ManagedServiceBase.NodeName);
            }

            return options;
        }

        /// <summary>
        /// Prints the selected command options to the console.
        /// </summary>
        /// <param name="options"></param>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private static void ShowOptionsSelected(Options options)
        {
            // Builds a summary such as "Start services [ A, B ] on nodes [ Node1 ]".
            StringBuilder selections = new StringBuilder("Start ");

            // When both "*" and names could be present, AllServices takes precedence in the
            // display.
            if (options.AllServices)
            {
                selections.Append("all services ");
            }
            else
            {
                selections.AppendFormat("services [ {0} ] ", string.Join(", ", options.ServiceNames));
            }

            // With "-n *" plus named nodes, only "on all nodes" is shown, even though the named
            // nodes are still sent.
            if (options.AllNodes)
            {
                selections.Append("on all nodes");
            }
            else
            {
                selections.AppendFormat("on nodes [ {0} ] ", string.Join(", ", options.NodeNames));
            }

            MessageBus.Console.WriteLine(selections.ToString());

            MessageBus.Console.WriteLine();
        }

        /// <summary>
        /// Prints the command line arguments to help users configure the service correctly.
        /// </summary>
        private static void DisplayUsage()
        {
            // Each string becomes one console line, and the empty strings produce blank lines.
            new[]
            {
                "Usage:  start [options] [* | service_name[.service_group]] [service_name[.service_group]]",
                string.Empty,
                "   default (no params)   Prints this help text",
                string.Empty,
                "Options:",
                string.Empty,
                "  -n, --node <nodeName> | *",
                "                        Start the listed services (up to the default instance",
                "                        count for each service) on node <node_name>.",
                "                        May be specified multiple times to start services",
                "                        on multiple nodes.  '*' (asterisk) means start the",
                "                        listed services on ALL nodes.",
                string.Empty,
                "                        If '-n' is not specified, starts services on the current node",
                "                        (the one on which the command is entered).",
                string.Empty,
                "  -c, --count <count>   Specify that 'count' instances of the listed services on the",
                "                        selected nodes. If not specified, start multiple instances of",
                "                        each listed service, up to the default instance count specified",
                "                        in the service's Service Descriptor File",
                string.Empty,
                "  <service_name>        The name of the service to start across the",
                "                        selected nodes.  May be specified multiple times.",
                string.Empty,
                "  <service_name>.<service_group_name>",
                "                        Start instances of the specified 'service_group_name' for ",
                "                        service 'service_name'",
                string.Empty,
                "  *                     Start ALL auto-start services and service groups on the selected node(s)",
                string.Empty,
                "Examples:",
                string.Empty,
                "start *",
                "      Starts all auto-start services on current node.",
                string.Empty,
                "start ServiceA ServiceB",
                "      Starts services 'ServiceA' and 'ServiceB' on the current node, multiple copies",
                "      of each, up to the default instance count specified in their Service Descriptor",
                "      files.",
                string.Empty,
                "start -n Node1 ServiceX",
                "      Starts service 'ServiceX' on node 'Node1', multiple copies, up to the default",
                "      instance count specified in its Service Descriptor File.",
                string.Empty,
                "start -n Node1 -n Node2 -c 2 MyService",
                "      Starts 2 instances of 'MyService' on nodes 'Node1' and 'Node2'.",
                string.Empty,
                "start -c 1 -n Node1 myservice.somegroup",
                "      Starts 1 instance on node 'Node1' of the 'somegroup' service group of service 'myservice'.",
            }.ForEach(MessageBus.Console.WriteLine);
        }

        #endregion
    }
}
