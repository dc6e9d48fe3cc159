/*
 * Envelope the processor sends to the "queue" hub group: the request it concerns, a method name
 * and an untyped payload.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace uSync.Publisher.Queue.Models
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class QueueUpdateMessage
    {
        public Guid RequestId { get; set; }

        public string Method { get; set; }

        public object Message { get; set; }
    }
}
