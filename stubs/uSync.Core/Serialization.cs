// Stand-in for uSync.Core (uSync's core library): the serializer collection and options that the publisher calls.
using System.Xml.Linq;

namespace uSync.Core.Serialization;

/// <summary>Marker for every serializer held by the collection.</summary>
public interface ISyncSerializerBase { }

/// <summary>Turns an Umbraco item into its uSync XML.</summary>
public interface ISyncSerializer<TObject> : ISyncSerializerBase
{
    Task<SyncAttempt<XElement>> SerializeAsync(TObject item, SyncSerializerOptions options);
}

/// <summary>Options (handler settings) passed to a serializer.</summary>
public class SyncSerializerOptions(IDictionary<string, string>? settings)
{
    public IDictionary<string, string> Settings { get; } = settings ?? new Dictionary<string, string>();
}

/// <summary>The serializers known to the site.</summary>
public class SyncSerializerCollection(IEnumerable<ISyncSerializerBase> serializers)
{
    public ISyncSerializer<TObject>? GetSerializer<TObject>()
        => serializers.OfType<ISyncSerializer<TObject>>().FirstOrDefault();
}
