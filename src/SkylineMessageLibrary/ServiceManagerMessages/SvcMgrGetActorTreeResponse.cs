/*
 * Holds a service manager's answer with the actor tree, and an extension that reads it from a bus
 * message's JSON body.
 */
using System.Collections.Generic;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages
{
    /// <summary>
    /// The answer to <see cref="SvcMgrGetActorTreeRequest"/>: one line of text per actor.
    /// </summary>
    public class SvcMgrGetActorTreeResponse
    {
        /// <summary>
        /// This is copied from the request's properties, so it matches the id that PublishRequest
        /// returned.
        /// </summary>
        public string CorrelationId { get; }
        public List<string> ActorList { get; }

        public SvcMgrGetActorTreeResponse(string correlationId, List<string> actorList)
        {
            CorrelationId = correlationId;
            ActorList = actorList;
        }
    }

    public static partial class GenericMessageExtensions
    {
        /// <summary>
        /// System.Text.Json fills the get-only properties through the constructor, matching its
        /// parameters to the JSON names.
        /// </summary>
        public static SvcMgrGetActorTreeResponse ToSvcMgrGetActorTreeResponse(this GenericMessage message)
        {
            return message.To<SvcMgrGetActorTreeResponse>();
        }
    }
}
