/*
 * Tests that drive the shell actor through ShellSession, typing command lines and checking the
 * text each one prints. The start test also needs a RabbitMQ broker on localhost: it binds a
 * server-named queue to the exchange under the broadcast type's name, types a rejected and an
 * accepted start command, then polls that queue and deserializes the one message it finds. The
 * kill and ps tests check that these commands still finish within ShellSession's ten-second wait
 * when nothing answers them.
 */
using System.Text.Json;
using Akka.Actor;
using NationalInstruments.Skyline.AkkaUtilities;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using RabbitMQ.Client;

namespace ServiceManagerShell.Tests;

public class ShellTests
{
    [Fact]
    public void HelpListsTheCommandsAndShowsUsageOrDescription()
    {
        using var session = new ShellSession();

        var list = session.Type("help");
        Assert.Contains("ps       Show status of service processes on one or more nodes", list);
        Assert.Contains("kill     Stop services on one or more nodes (alias: stop)", list);
        Assert.Contains("Usage: ps [ -n|--node", session.Type("help ps"));
        Assert.Contains("Usage:  kill", session.Type("help stop"));
        Assert.Contains("purge: Purge all 'Stopped' services", session.Type("help purge"));
        Assert.Contains("Unknown command 'nosuch'", session.Type("help nosuch"));
        Assert.Contains("Unknown command 'nosuch'", session.Type("nosuch"));
    }

    [Fact]
    public void ExitSetsTheStopEvent()
    {
        using var session = new ShellSession();

        session.Shell.Tell("exit");

        Assert.True(session.StopEvent.WaitOne(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void StartBroadcastsTheParsedOptionsAndReportsParseErrors()
    {
        using var connection = new ConnectionFactory { HostName = "localhost" }.CreateConnection();
        using var channel = connection.CreateModel();
        // The queue is declared and bound before the shell starts, because a direct exchange drops
        // any message whose routing key has no matching binding.
        channel.ExchangeDeclare(SkylineReceiveActor.ExchangeName, ExchangeType.Direct);
        var queue = channel.QueueDeclare().QueueName;
        channel.QueueBind(queue, SkylineReceiveActor.ExchangeName, nameof(SvcMgrStartServicesBroadcast));
        using var session = new ShellSession();

        Assert.Contains("Count must be an integer in the range 1..256", session.Type("start -c 0 Smtp"));
        Assert.Contains("Start services [ Smtp ] on nodes [ node1 ]", session.Type("start -n node1 -c 2 Smtp"));

        BasicGetResult delivery = null;
        // Polls up to 50 times at 100 ms, about five seconds in all; autoAck true removes the
        // fetched message from the queue.
        for (var i = 0; i < 50 && delivery == null; i++)
        {
            Thread.Sleep(100);
            delivery = channel.BasicGet(queue, true);
        }
        Assert.NotNull(delivery);
        var start = JsonSerializer.Deserialize<SvcMgrStartServicesBroadcast>(delivery.Body.Span);
        Assert.Equal(["node1"], start.NodeNames);
        Assert.Equal(["Smtp"], start.ServiceNames);
        Assert.Equal(2, start.Count);
        Assert.False(start.AllNodes || start.AllServices);
        // An empty queue after one delivery shows that the rejected "-c 0" line published nothing.
        Assert.Equal(0u, channel.MessageCount(queue));
    }

    [Fact]
    public void KillAndPsCompleteWhenNoServiceManagerAnswers()
    {
        using var session = new ShellSession();

        Assert.Equal(string.Empty, session.Type("kill Smtp"));
        Assert.Contains("Show All Services On All Nodes", session.Type("ps"));
        Assert.Contains("Show Actor Tree", session.Type("ps -t"));
    }
}
