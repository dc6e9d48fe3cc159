/*
 * Payload of a queue-complete update: the completion flag, a text message and the uSync actions
 * produced, in camelCase JSON.
 */
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using uSync.BackOffice;

namespace uSync.Publisher.Queue.Models
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class QueueStatusMessage
    {
        public bool Complete { get; set; }
        public string Message { get; set; }
        public IEnumerable<uSyncAction> Actions { get; set; }
    }
}
