namespace Garrador.Yawr.Buslogic
{
    using System.Collections.Generic;
    using Garrador.Yawr.Entities;
    using Garrador.Yawr.Rss;
    using Garrador.Yawr.Pls;
    using Garrador.Yawr.Buslogic;

    public class OnlineBuslogicManager : IBuslogicManager
    {
        public event UpdateProgressMethodDelegate OnUpdateProgress;

        public List<FeedItem> GetGenreList(string url)
        {
            RssParser rssParser = new Rss.RssParser();
            return rssParser.Parse(url, FeedItemCategory.GENRE);
        }

        public List<FeedItem> GetStationList(string genre, string url)
        {
            RssParser rssParser = new Rss.RssParser();
            return rssParser.Parse(url, FeedItemCategory.STATIONS);
        }

        public List<FeedItem> GetStationUrls(FeedItem station, string tmpFilePath)
        {
            PLSHelper plsHelper = new Pls.PLSHelper();
            return plsHelper.GetFeedItemsFormPlaylist(station.Link, tmpFilePath);
        }
    }
}
