/*
 * Declares a progress callback delegate, a list helper that matches feed items by link, and the
 * contract for loading genre and station lists, resolving station URLs, searching and managing
 * favorites.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Garrador.Yawr.Entities;
using Garrador.Yawr.Pls;
using Garrador.Yawr.Rss;

namespace Garrador.Yawr.Buslogic
{
    public delegate void UpdateProgressMethodDelegate(string message, int progress, AsyncOperation asyncOp);

    public static class Extensions
    {
        public static bool Exists(this List<FeedItem> list, FeedItem item)
        {
            return list.Any(i => string.Compare(i.Link, item.Link, true) == 0);
        }
    }

    public interface IBuslogicManager
    {
        event UpdateProgressMethodDelegate OnUpdateProgress;

        List<FeedItem> GetGenreList(string url);
        List<FeedItem> GetGenreList(string url, FeedItemDb db);
        List<FeedItem> GetGenreList(string url, int offsetHours);

        List<FeedItem> GetStationList(string genre, string url);
        List<FeedItem> GetStationList(string genre, string url, FeedItemDb db);

        List<FeedItem> GetStationUrls(FeedItem station, string tmpFilePath);

        void UpdateGenreList(List<FeedItem> items);
        /// <summary>
        /// Takes the AsyncOperation that progress reporting through UpdateProgressMethodDelegate
        /// expects.
        /// </summary>
        void UpdateStationList(List<FeedItem> items, string genre, string tmpFilePath, AsyncOperation asyncOp);

        List<FeedItem> Search(string expression);

        List<FeedItem> GetFavoritesList();
        void ToggleFavorite(Guid id);
        void UpdateStation(FeedItem station);
    }
}
