/*
 * Declares how a feed at a URL becomes a list of category-tagged items.
 */
using System.Collections.Generic;

using Garrador.Yawr.Entities;

namespace Garrador.Yawr.Rss
{
    public interface IFeedParser
    {
        List<FeedItem> Parse(string url, FeedItemCategory category);
    }
}
