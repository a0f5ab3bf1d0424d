/*
 * Serves genre and station lists straight from online RSS feeds and turns a station's playlist
 * link into stream entries, keeping no local data. Each call builds its own parser or helper, so
 * calls share no state and need no set-up order.
 */
namespace Garrador.Yawr.Buslogic
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using Garrador.Yawr.Entities;
    using Garrador.Yawr.Rss;
    using Garrador.Yawr.Pls;

    public class OnlineBuslogicManager : IBuslogicManager
    {
        public event UpdateProgressMethodDelegate OnUpdateProgress;

        public List<FeedItem> GetGenreList(string url)
        {
            RssParser rssParser = new RssParser();
            // The GENRE category selects how the parser reads this feed's items; station lists use
            // STATIONS instead.
            return rssParser.Parse(url, FeedItemCategory.GENRE);
        }

        public List<FeedItem> GetStationList(string genre, string url)
        {
            RssParser rssParser = new RssParser();
            return rssParser.Parse(url, FeedItemCategory.STATIONS);
        }

        public List<FeedItem> GetStationUrls(FeedItem station, string tmpFilePath)
        {
            PLSHelper plsHelper = new PLSHelper();
            // The station's Link is used as the playlist address, and tmpFilePath is handed on
            // unchanged to the helper.
            return plsHelper.GetFeedItemsFormPlaylist(station.Link, tmpFilePath);
        }

        // The online directory stores nothing: a db or offsetHours gives the same online lists,
        // the updates have nothing to store, Search and GetFavoritesList have nothing to give.
        public List<FeedItem> GetGenreList(string url, FeedItemDb db)
        {
            return GetGenreList(url);
        }

        public List<FeedItem> GetGenreList(string url, int offsetHours)
        {
            return GetGenreList(url);
        }

        public List<FeedItem> GetStationList(string genre, string url, FeedItemDb db)
        {
            return GetStationList(genre, url);
        }

        public void UpdateGenreList(List<FeedItem> items)
        {
        }

        public void UpdateStationList(List<FeedItem> items, string genre, string tmpFilePath, AsyncOperation asyncOp)
        {
        }

        public void UpdateStation(FeedItem station)
        {
        }

        public List<FeedItem> Search(string expression)
        {
            // Callers get null, not an empty list, so they must check for null before iterating.
            return null;
        }

        public List<FeedItem> GetFavoritesList()
        {
            // Same null result as Search, with the same check needed.
            return null;
        }

        public void ToggleFavorite(Guid id)
        {
        }
    }
}
