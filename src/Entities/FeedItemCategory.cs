namespace Garrador.Yawr.Entities
{
    /// <summary>
    /// Category of a FeedItem. The aliases name one value: GENRE = Genre; Stream = STATIONS = Station; Main = Url.
    /// </summary>
    public enum FeedItemCategory
    {
        /// <summary>
        /// Aliases share one value, so they give the same ToString text and cannot be told apart
        /// once stored.
        /// </summary>
        BaseFeed,
        Genre,
        GENRE = Genre,
        Station,
        STATIONS = Station,
        Stream = Station,
        Url,
        Main = Url
    }
}
