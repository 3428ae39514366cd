/*
 * Holds the service instance snapshot that a service manager sends back, and an extension that
 * reads it from a bus message's JSON body.
 */
using System.Collections.Generic;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages
{
    /// <summary>
    /// The answer to <see cref="SvcMgrGetServiceInfoSnapshotRequest"/>, carrying its correlation id.
    /// </summary>
    public class SvcMgrGetServiceInfoSnapshotResponse
    {
        /// <summary>
        /// This equals the id that PublishRequest returned for the request, which lets the receiver
        /// pair the answer with what it asked.
        /// </summary>
        public string CorrelationId { get; }
        public List<ServiceInstanceBase> Services { get; }

        public SvcMgrGetServiceInfoSnapshotResponse(string correlationId, List<ServiceInstanceBase> services)
        {
            CorrelationId = correlationId;
            Services = services;
        }
    }

    public static partial class GenericMessageExtensions
    {
        /// <summary>
        /// The body is read through the parameterized constructor, because both properties are
        /// get-only.
        /// </summary>
        public static SvcMgrGetServiceInfoSnapshotResponse ToSvcMgrGetServiceInfoSnapshotResponse(this GenericMessage message)
        {
            return message.To<SvcMgrGetServiceInfoSnapshotResponse>();
        }
    }
}
