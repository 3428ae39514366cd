// Stand-in for the service manager (a server that commands other machines, not rebuilt here).
// Usage: dotnet run --project stubs/ServiceManager -- node1 node2 --autostart Smtp,Web
using ServiceManagerStandIn;

var autostartAt = Array.IndexOf(args, "--autostart");
var nodes = autostartAt < 0 ? args : args[..autostartAt];
var autostart = autostartAt < 0 || autostartAt == args.Length - 1 ? [] : args[autostartAt + 1].Split(',');

using var serviceManager = new ServiceManager(nodes, autostart);
Console.WriteLine("Service manager stand-in for nodes [ {0} ]; auto-start services [ {1} ]. Ctrl+C ends it.",
    string.Join(", ", serviceManager.NodeNames), string.Join(", ", autostart));
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
