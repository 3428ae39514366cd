// Stand-in for the service manager, which is a server that commands other machines and is not
// rebuilt here. One process serves the nodes named on its command line plus this machine's node,
// over the same RabbitMQ broker as the shell, with one in-memory list of service instances. It
// launches no processes: PIDs come from a counter per node and GUIDs are new.
using System.Text.Json;
using NationalInstruments.Skyline.AkkaUtilities;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace ServiceManagerStandIn;

public sealed class ServiceManager : IDisposable
{
    private const int FirstProcessId = 1000;

    private readonly IConnection _connection;
    private readonly IModel _channel;
    private readonly string[] _autostart;
    private readonly Dictionary<string, int> _lastProcessId = new();

    public IReadOnlyCollection<string> NodeNames => _lastProcessId.Keys;
    public List<ServiceInstanceBase> Services { get; } = new();

    public ServiceManager(IEnumerable<string> nodeNames, string[] autostart)
    {
        _autostart = autostart;
        foreach (var node in nodeNames.Append(ManagedServiceBase.NodeName))
        {
            _lastProcessId[node] = FirstProcessId;
        }

        _connection = new ConnectionFactory { HostName = "localhost" }.CreateConnection();
        _channel = _connection.CreateModel();
        _channel.ExchangeDeclare(SkylineReceiveActor.ExchangeName, ExchangeType.Direct);
        var consumer = new EventingBasicConsumer(_channel);
        consumer.Received += (_, e) => Handle(e);

        var queue = _channel.QueueDeclare().QueueName;
        foreach (var name in new[]
                 {
                     nameof(SvcMgrStartServicesBroadcast), nameof(SvcMgrStopMultipleServicesBroadcast),
                     nameof(SvcMgrPurgeStoppedServicesRequestBroadcast), nameof(SvcMgrGetServiceInfoSnapshotRequest),
                     nameof(SvcMgrGetActorTreeRequest)
                 })
        {
            _channel.QueueBind(queue, SkylineReceiveActor.ExchangeName, name);
        }
        _channel.BasicConsume(queue, true, consumer);

        // Routed messages come to each node's own queue, named by its destination.
        foreach (var node in NodeNames)
        {
            _channel.BasicConsume(_channel.QueueDeclare(ManagedServiceBase.GetServiceManager(node)).QueueName, true, consumer);
        }
    }

    private void Handle(BasicDeliverEventArgs e)
    {
        lock (Services)
        {
            switch (e.BasicProperties.Type)
            {
                case nameof(SvcMgrStartServicesBroadcast):
                    Start(Read<SvcMgrStartServicesBroadcast>(e));
                    break;
                case nameof(SvcMgrStopMultipleServicesBroadcast):
                    var stopMany = Read<SvcMgrStopMultipleServicesBroadcast>(e);
                    Stop(s => (stopMany.NodeName == null || s.NodeName == stopMany.NodeName) &&
                              (stopMany.ServiceName == null || IsNamed(s, stopMany.ServiceName)));
                    break;
                case nameof(SvcMgrStopOneServiceRoutedMessage):
                    var stopOne = Read<SvcMgrStopOneServiceRoutedMessage>(e);
                    Stop(s => ManagedServiceBase.GetServiceManager(s.NodeName) == stopOne.Destination &&
                              (stopOne.ProcessId != 0 ? s.ProcessId == stopOne.ProcessId : s.ServiceGuid == stopOne.ServiceGuid));
                    break;
                case nameof(SvcMgrPurgeStoppedServicesRequestBroadcast):
                    Services.RemoveAll(s => s.ServiceState == ServiceState.Stopped);
                    break;
                case nameof(SvcMgrGetServiceInfoSnapshotRequest):
                    Reply(e, new SvcMgrGetServiceInfoSnapshotResponse(e.BasicProperties.CorrelationId, Services.ToList()));
                    break;
                case nameof(SvcMgrGetActorTreeRequest):
                    Reply(e, new SvcMgrGetActorTreeResponse(e.BasicProperties.CorrelationId, ActorTree()));
                    break;
            }
        }
    }

    private void Start(SvcMgrStartServicesBroadcast start)
    {
        var nodes = NodeNames.Where(n => start.AllNodes || start.NodeNames.Contains(n)).ToList();
        foreach (var node in nodes)
        {
            foreach (var service in start.AllServices ? _autostart : start.ServiceNames.ToArray())
            {
                var (name, group) = Split(service);
                for (var i = 0; i < Math.Max(start.Count, 1); i++)
                {
                    Services.Add(new ServiceInstanceBase
                    {
                        Name = name,
                        ServiceGroupName = group,
                        NodeName = node,
                        ProcessId = ++_lastProcessId[node],
                        ServiceState = ServiceState.Running,
                        LaunchTime = DateTime.UtcNow,
                        ServiceGuid = Guid.NewGuid().ToString()
                    });
                }
            }
        }
    }

    private void Stop(Func<ServiceInstanceBase, bool> matches)
    {
        foreach (var service in Services.Where(s => s.ServiceState == ServiceState.Running && matches(s)))
        {
            service.ServiceState = ServiceState.Stopped;
            service.StopTime = DateTime.UtcNow;
        }
    }

    private List<string> ActorTree()
    {
        var tree = new List<string>();
        foreach (var node in NodeNames)
        {
            tree.Add("/user/" + ManagedServiceBase.GetServiceManager(node));
            tree.AddRange(Services.Where(s => s.NodeName == node && s.ServiceState == ServiceState.Running)
                .Select(s => $"/user/{ManagedServiceBase.GetServiceManager(node)}/{s.Name}.{s.ServiceGroupName}-{s.ProcessId}"));
        }
        return tree;
    }

    /// <summary>
    /// "name.group" splits at the first dot, as the shell splits it; a bare name is in the default group.
    /// </summary>
    private static (string Name, string Group) Split(string service)
    {
        var dot = service.IndexOf('.');
        return dot < 0
            ? (service, SkylineEnvironmentConstants.DefaultServiceGroupName)
            : (service[..dot], service[(dot + 1)..]);
    }

    private static bool IsNamed(ServiceInstanceBase service, string serviceName)
    {
        return (service.Name, service.ServiceGroupName) == Split(serviceName);
    }

    private static T Read<T>(BasicDeliverEventArgs e)
    {
        return JsonSerializer.Deserialize<T>(e.Body.Span);
    }

    private void Reply(BasicDeliverEventArgs e, object response)
    {
        var properties = _channel.CreateBasicProperties();
        properties.Type = response.GetType().Name;
        _channel.BasicPublish(string.Empty, e.BasicProperties.ReplyTo, false, properties,
            JsonSerializer.SerializeToUtf8Bytes(response, response.GetType()));
    }

    public void Dispose()
    {
        _channel.Close();
        _connection.Close();
    }
}
