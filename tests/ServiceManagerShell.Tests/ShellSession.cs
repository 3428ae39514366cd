using Akka.Actor;
using NationalInstruments.Skyline.ServiceManagerShell;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServiceManagerShell.Tests;

/// <summary>
/// The shell as Program starts it, with the console captured for each typed line.
/// </summary>
public sealed class ShellSession : IDisposable
{
    private readonly ActorSystem _system = ActorSystem.Create("ServiceManagerShell", Program.AkkaConfig);

    public ManualResetEvent StopEvent { get; } = new(false);
    public IActorRef Shell { get; }

    public ShellSession()
    {
        Shell = _system.ActorOf(Props.Create(() => new Shell(StopEvent)), NationalInstruments.Skyline.ServiceManagerShell.Shell.ModuleName);
    }

    /// <summary>
    /// Types one line and returns what the shell printed until the command completed.
    /// </summary>
    public string Type(string line)
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            Shell.Ask(line, TimeSpan.FromSeconds(10)).Wait();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    public void Dispose()
    {
        _system.Terminate().Wait();
    }
}
