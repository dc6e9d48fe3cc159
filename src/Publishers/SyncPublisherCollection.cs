/*
 * Holds the registered publishers and finds one by alias, ignoring case; when nothing matches it
 * returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Umbraco.Cms.Core.Composing;

namespace uSync.Publisher.Publishers;

public class SyncPublisherCollection(Func<IEnumerable<ISyncPubisher>> items) : BuilderCollectionBase<ISyncPubisher>(items)
{
    public ISyncPubisher? GetByAlias(string alias)
        => this.FirstOrDefault(x => x.Alias.Equals(alias, StringComparison.InvariantCultureIgnoreCase));

}
