/*
 * Reads typed lines, splits them into words, and sends them to command actors found by reflection
 * when the shell is built; "help" and "exit" are handled here. While a command runs, the actor
 * switches to a stacked behaviour that stashes every incoming line until a CommandComplete
 * arrives. It forwards that CommandComplete to the line's sender, unstashes the waiting lines and
 * returns to the line handler. _lineSender is the state shared between starting a run and ending
 * it. Each line other than "exit" is answered with a CommandComplete, either at once or when the
 * command sends its own.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using Akka.Actor;

namespace NationalInstruments.Skyline.AkkaUtilities.ConsoleShell
{
    /// <summary>
    /// Runs the lines typed at the console. The first word names a command actor, found through
    /// its <see cref="ConsoleCommandAttribute"/>; the others go to it as <see cref="CommandArgs"/>.
    /// No further line is taken until the command answers <see cref="CommandComplete"/>; then the
    /// line's sender gets the answer. "exit" stops this actor.
    /// </summary>
    public class ConsoleShellActor : ReceiveActor, IWithUnboundedStash
    {
        /// <summary>
        /// A command's name and each of its aliases are separate keys for the same tuple. A later
        /// type that uses the same name overwrites the earlier entry, because the indexer assigns
        /// rather than adds.
        /// </summary>
        private readonly Dictionary<string, (ConsoleCommandAttribute Attribute, IActorRef Command)> _commands =
            new Dictionary<string, (ConsoleCommandAttribute Attribute, IActorRef Command)>();
        /// <summary>
        /// Saved because, by the time CommandComplete arrives, Sender is the command actor and no
        /// longer the one that sent the line.
        /// </summary>
        private IActorRef _lineSender;

        /// <summary>
        /// Akka sets this because the actor implements IWithUnboundedStash.
        /// </summary>
        public IStash Stash { get; set; }

        /// <summary>
        /// Creates every command of <paramref name="commandAssembly"/> once, through its Factory.
        /// </summary>
        public ConsoleShellActor(Assembly commandAssembly)
        {
            foreach (var type in commandAssembly.GetTypes())
            {
                var attribute = type.GetCustomAttribute<ConsoleCommandAttribute>();
                if (attribute == null)
                {
                    continue;
                }
                // Factory is called as a static method with this actor's Context, and its result
                // must be an IActorRef.
                var command = (IActorRef)type.GetMethod("Factory").Invoke(null, new object[] { Context });
                // For example, Name "ps" with Aliases "list, ls" gives "ps,list, ls", which yields
                // the keys "ps", "list" and "ls" after trimming. A null or empty Aliases leaves a
                // trailing comma, and RemoveEmptyEntries drops the empty piece it makes.
                foreach (var name in (attribute.Name + "," + attribute.Aliases).Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    _commands[name.Trim()] = (attribute, command);
                }
            }
            Receive<string>(line => Handle(line));
        }

        private void Handle(string line)
        {
            // Only spaces separate words. "  ps   -n node1 " gives ["ps", "-n", "node1"], but a
            // tab stays inside a word.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (words.Length == 0)
            {
                // A blank line is answered at once so the caller can prompt again.
                Sender.Tell(new CommandComplete());
                return;
            }

            // No CommandComplete is sent here; the caller must notice the stop some other way.
            if (words[0] == "exit")
            {
                Context.Stop(Self);
                return;
            }

            if (words[0] == "help")
            {
                // "help x y" ignores every word after x.
                if (words.Length == 1)
                {
                    PrintCommands();
                }
                else if (!_commands.TryGetValue(words[1], out var entry))
                {
                    PrintUnknown(words[1]);
                }
                else if (entry.Attribute.HasPrintUsage)
                {
                    // Returning here skips the immediate CommandComplete. The command's own
                    // completion is forwarded by Run instead.
                    Run(entry.Command, new PrintUsage());
                    return;
                }
                else
                {
                    MessageBus.Console.WriteLine("{0}: {1}", entry.Attribute.Name, entry.Attribute.ShortDescription);
                }
                Sender.Tell(new CommandComplete());
                return;
            }

            if (!_commands.TryGetValue(words[0], out var found))
            {
                PrintUnknown(words[0]);
                Sender.Tell(new CommandComplete());
                return;
            }
            // The command word is dropped, so "ps -n node1" reaches the command as ["-n",
            // "node1"].
            Run(found.Command, new CommandArgs(words.Skip(1).ToImmutableArray()));
        }

        /// <summary>
        /// Sends the command its message and stashes every line until it completes.
        /// </summary>
        private void Run(IActorRef command, object message)
        {
            // This must be saved before the Tell, because the command may answer before this
            // method returns.
            _lineSender = Sender;
            command.Tell(message);
            // The behaviour is stacked so that UnbecomeStacked returns to the string handler set
            // in the constructor.
            BecomeStacked(() =>
            {
                Receive<CommandComplete>(m =>
                {
                    _lineSender.Tell(m);
                    // Unstashed lines are handled after this message, so they run under the
                    // restored behaviour even though UnbecomeStacked comes next.
                    Stash.UnstashAll();
                    UnbecomeStacked();
                });
                // Any other message, including new lines, waits in the stash. A CommandComplete
                // from any sender ends the wait.
                ReceiveAny(m => Stash.Stash());
            });
        }

        private void PrintCommands()
        {
            MessageBus.Console.WriteLine("Commands:");
            MessageBus.Console.WriteLine("  {0,-8} {1}", "help", "List the commands, or show the usage of one: help <command>");
            MessageBus.Console.WriteLine("  {0,-8} {1}", "exit", "Leave the shell");
            // Distinct leaves one row per command, since a command's name and aliases share one
            // attribute.
            foreach (var attribute in _commands.Values.Select(c => c.Attribute).Distinct().OrderBy(a => a.Name))
            {
                // The aliases are shown exactly as written in the attribute, for example " (alias:
                // list, ls)".
                var aliases = string.IsNullOrEmpty(attribute.Aliases) ? string.Empty : " (alias: " + attribute.Aliases + ")";
                MessageBus.Console.WriteLine("  {0,-8} {1}{2}", attribute.Name, attribute.ShortDescription, aliases);
            }
        }

        private static void PrintUnknown(string word)
        {
            MessageBus.Console.WriteLine("Unknown command '{0}'. Enter 'help' for the list of commands.", word);
        }
    }
}
