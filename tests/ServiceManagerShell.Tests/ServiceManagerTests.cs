using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;
using ServiceManagerStandIn;

namespace ServiceManagerShell.Tests;

/// <summary>
/// The commands end to end, with the service manager stand-in as the host in this process.
/// Each test starts Smtp twice on node1 (PIDs 1001, 1002) and Web.grpA on node2 (PID 1001).
/// </summary>
public sealed class ServiceManagerTests : IDisposable
{
    private readonly ServiceManager _serviceManager = new(["node1", "node2"], ["Smtp", "Web"]);
    private readonly ShellSession _session = new();

    public ServiceManagerTests()
    {
        _session.Type("start -n node1 -c 2 Smtp");
        _session.Type("start -n node2 Web.grpA");
        // This waits because the start broadcasts are handled on another thread after Type
        // returns.
        Eventually(() => _serviceManager.Services.Count == 3);
    }

    public void Dispose()
    {
        _session.Dispose();
        _serviceManager.Dispose();
    }

    private ServiceState StateOf(string node, int processId)
    {
        lock (_serviceManager.Services)
        {
            return _serviceManager.Services.Single(s => s.NodeName == node && s.ProcessId == processId).ServiceState;
        }
    }

    /// <summary>
    /// This polls up to 100 times at 50 ms, about 5 seconds in all, then checks once more so that a
    /// timeout fails as an assertion.
    /// </summary>
    private static void Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
        {
            Thread.Sleep(50);
        }
        Assert.True(condition());
    }

    [Fact]
    public void PsListsTheStartedInstancesFilteredAndOrdered()
    {
        var all = _session.Type("ps");
        Assert.Contains(" 1001    node1      Smtp                      Running", all);
        Assert.Contains(" 1001    node2      Web.grpA                  Running", all);
        Assert.Contains("  3       Service Instances", all);
        Assert.Contains("  3       Live", all);

        var node2 = _session.Type("ps -n node2");
        Assert.Contains("Web.grpA", node2);
        Assert.DoesNotContain("Smtp ", node2);
        Assert.DoesNotContain("Web.grpA", _session.Type("ps Smtp"));
        Assert.Contains(" 1001    node2      Web.grpA", _session.Type("ps Web.grpA"));

        var byPid = _session.Type("ps -o pid,node");
        // The order is by PID, then by node: 1001 node1, 1001 node2, 1002 node1. So node2's 1001
        // must come before node1's 1002.
        Assert.True(byPid.IndexOf(" 1001    node2") < byPid.IndexOf(" 1002    node1"));
    }

    [Fact]
    public void PsTreePrintsTheActorTree()
    {
        Assert.Contains("/user/ServiceManager.node2/Web.grpA-1001", _session.Type("ps -t"));
    }

    [Fact]
    public void KillByNameStopsTheNamedServiceOnTheNode()
    {
        // "-n *" means all nodes. Only the instance on node2 carries Web.grpA, so Smtp on node1
        // keeps running.
        Assert.Contains("Stop service Web.grpA on all nodes", _session.Type("stop -n * Web.grpA"));

        Eventually(() => StateOf("node2", 1001) == ServiceState.Stopped);
        Assert.Equal(ServiceState.Running, StateOf("node1", 1001));
    }

    [Fact]
    public void KillByGuidStopsThatInstance()
    {
        _session.Type("start Web");
        Eventually(() => _serviceManager.Services.Count == 4);
        // The three instances from the constructor are on node1 and node2, so the only one on this
        // machine's node is the new Web.
        var web = _serviceManager.Services.Single(s => s.NodeName == ManagedServiceBase.NodeName);

        _session.Type("kill -9 " + web.ServiceGuid);

        Eventually(() => StateOf(web.NodeName, web.ProcessId) == ServiceState.Stopped);
    }

    [Fact]
    public void KillByPidListsTheNodesOrStopsOnTheNamedNode()
    {
        var both = _session.Type("kill -n * 1001");
        Assert.Contains("Services with PID 1001 on multiple nodes", both);
        Assert.Contains("Smtp on node node1", both);
        Assert.Contains("Web on node node2", both);
        Assert.Equal(ServiceState.Running, StateOf("node1", 1001));

        _session.Type("kill -n node1 1001");

        Eventually(() => StateOf("node1", 1001) == ServiceState.Stopped);
        Assert.Equal(ServiceState.Running, StateOf("node2", 1001));
        // node2 has only PID 1001, so 1002 finds nothing there.
        Assert.Contains("No services with PID 1002 were found.", _session.Type("kill -n node2 1002"));
    }

    [Fact]
    public void PurgeRemovesTheStoppedServices()
    {
        // Both Smtp instances on node1 stop. The test waits on 1002 here, and 1001 stops by the
        // same broadcast.
        _session.Type("kill -n node1 Smtp");
        Eventually(() => StateOf("node1", 1002) == ServiceState.Stopped);

        _session.Type("purge");

        // Only Web.grpA on node2 is left, since both Smtp instances were stopped and purged.
        Eventually(() => _serviceManager.Services.Count == 1);
        Assert.Contains("  1       Service Instances", _session.Type("ps"));
    }

    [Theory]
    [InlineData("ps -o bogus", "Error: Invalid 'order-by' option.  Valid options are: name, node, pid, state")]
    [InlineData("ps Smtp -n node1", "Error: Option '-n' entered where only service names are valid.")]
    [InlineData("ps -t Smtp", "Error: Smtp entered after '*' for service names.")]
    [InlineData("ps -n", "Error: No node name specified for option (-n)")]
    [InlineData("ps a.b.c", "Error: Service name a.b.c contains multiple '.' characters.")]
    [InlineData("kill 1001 Smtp", "Unexpected argument Smtp")]
    [InlineData("kill Smtp Web", "Only one service can be specified: Web")]
    [InlineData("kill -9", "Must specify a either a PID or guid, but not both")]
    [InlineData("kill -n", "No node name specified for option (-n)")]
    public void ParseErrorsAreReported(string line, string error)
    {
        Assert.Contains(error, _session.Type(line));
    }
}
