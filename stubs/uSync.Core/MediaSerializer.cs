// Stand-in for uSync.Core (uSync's core library): the media serializer that the remote browser calls.
using System.Xml.Linq;

using Umbraco.Cms.Core.Models;

namespace uSync.Core.Serialization.Serializers;

/// <summary>Serializer for media items.</summary>
public class MediaSerializer : ISyncSerializer<IMedia>
{
    public Task<SyncAttempt<XElement>> SerializeAsync(IMedia item, SyncSerializerOptions options)
        => throw new NotImplementedException("issue 5");
}
