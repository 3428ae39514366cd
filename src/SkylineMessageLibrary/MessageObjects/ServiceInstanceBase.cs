using System;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects
{
    /// <summary>
    /// One service process that a service manager started on its node.
    /// </summary>
    public class ServiceInstanceBase
    {
        public string Name { get; set; }
        public string ServiceGroupName { get; set; }
        public string NodeName { get; set; }
        public int ProcessId { get; set; }
        public ServiceState ServiceState { get; set; }
        public DateTime LaunchTime { get; set; }
        public DateTime StopTime { get; set; }
        public string ServiceGuid { get; set; }
    }
}
