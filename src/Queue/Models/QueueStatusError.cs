/*
 * Payload of a queue-error update: a title plus the error view, written with camelCase property
 * names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using uSync.Expansions.Core;

namespace uSync.Publisher.Queue.Models
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class QueueStatusError
    {
        public string Title { get; set; }

        public SyncErrorView Exception { get; set; }
    }
}
