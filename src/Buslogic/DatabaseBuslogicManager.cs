/*
 * Reads and writes radio genre and station records through a FeedItemDb context built from a
 * stored connection string, with a Category string separating genre rows from stream rows. The
 * read methods each open a context, run an ordered query and copy the results into a List before
 * the context is disposed. The overloads that take a FeedItemDb run on the caller's context, so
 * the update methods can load rows, change them and save everything with one SubmitChanges.
 * Station refresh first deletes rows missing from the incoming list, then updates or inserts the
 * rest and reports progress through OnUpdateProgress. Some methods switch the thread culture to
 * "de-AT" and restore it in a finally block.
 */
#region Using ...

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.ComponentModel;

using Garrador.Yawr.Entities;
using Garrador.Yawr.Rss;
using Garrador.Yawr.Pls;

#endregion

namespace Garrador.Yawr.Buslogic
{
    /// <summary>
    /// The Database BuslogicManager
    /// </summary>
    public class DatabaseBuslogicManager
        : IBuslogicManager
    {
        #region Privates

        /// <summary>
        /// _connectionString
        /// </summary>
        private string _connectionString = string.Empty;

        #endregion

        #region Events

        /// <summary>
        /// Event -> OnUpdateProgress
        /// </summary>
        public event UpdateProgressMethodDelegate OnUpdateProgress;

        #endregion

        #region Constructor

        /// <summary>
        /// Only stores the connection string; every method without a db parameter opens and
        /// disposes its own FeedItemDb from it, so no context outlives a call.
        /// </summary>
        public DatabaseBuslogicManager(string connectionString)
        {
            _connectionString = connectionString;
        }

        #endregion

        #region Methods
        
        #region GetGenreList

        /// <summary>
        /// GetGenreList
        /// </summary>
        /// <returns></returns>
        public List<FeedItem> GetGenreList(string url)
        {
            // Only genre rows are returned, sorted by Title; the url argument does not affect the
            // query.
            IOrderedQueryable<FeedItem> allFeedItems;

            using (FeedItemDb db = new FeedItemDb(_connectionString))
            {
                allFeedItems = (from fi in db.FeedItem
                                where fi.Category == FeedItemCategory.Genre.ToString()
                                orderby fi.Title
                                select fi);

                // The query is deferred, so it has to be enumerated into a List here, while the
                // context is still open.
                return new List<FeedItem>(allFeedItems);
            }
        }

        /// <summary>
        /// GetGenreList
        /// </summary>
        /// <returns></returns>
        public List<FeedItem> GetGenreList(string url, FeedItemDb db)
        {
            // Runs on the caller's context, so the returned entities are tracked by it and changes
            // made to them are written by that caller's SubmitChanges.
            IOrderedQueryable<FeedItem> allFeedItems = (from fi in db.FeedItem
                                                        where fi.Category == FeedItemCategory.Genre.ToString()
                                                        orderby fi.Title
                                                        select fi);

            return new List<FeedItem>(allFeedItems);
        }

        /// <summary>
        /// GetGenreList
        /// </summary>
        /// <param name="offsetHours"></param>
        /// <returns></returns>
        public List<FeedItem> GetGenreList(string url, int offsetHours)
        {
            // Stays null only if the query throws, and then the exception propagates after the
            // culture is restored.
            List<FeedItem> tmpList = null;
            // Save culture
            CultureInfo originalCulture = Thread.CurrentThread.CurrentCulture;
            // Set culture
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-AT");

            // The finally block puts the saved culture back even when opening the context or the
            // query fails.
            try
            {
                // Get
                DateTime offsetDate = DateTime.Now.AddHours(-offsetHours);

                // Returns genres whose PubDate is older than now minus offsetHours; for example,
                // offsetHours = 24 yields genres not refreshed in the last day, because
                // UpdateGenreList sets PubDate to DateTime.Now on every write.
                using (FeedItemDb db = new FeedItemDb(_connectionString))
                {
                    IOrderedQueryable<FeedItem> allFeedItems = (from fi in db.FeedItem
                                                                where fi.Category == FeedItemCategory.Genre.ToString()
                                                                    && fi.PubDate < offsetDate
                                                                orderby fi.Title
                                                                select fi);

                    tmpList = new List<FeedItem>(allFeedItems);
                }
            }
            finally
            {
                // Restore culture
                Thread.CurrentThread.CurrentCulture = originalCulture;
            }

            return tmpList;
        }

        /// <summary>
        /// GetStationList
        /// </summary>
        /// <returns></returns>
        public List<FeedItem> GetStationList(string genre, string url)
        {
            IOrderedQueryable<FeedItem> allFeedItems;

            using (FeedItemDb db = new FeedItemDb(_connectionString))
            {
                // Matches the genre name case-insensitively, so "Jazz" and "jazz" return the same
                // stations.
                allFeedItems = (from fi in db.FeedItem
                                where fi.Category == FeedItemCategory.Stream.ToString()
                                && string.Compare(fi.Genre, genre, true) == 0
                                orderby fi.Title
                                select fi);

                return new List<FeedItem>(allFeedItems);
            }
        }

        /// <summary>
        /// GetStationList
        /// </summary>
        /// <param name="genre"></param>
        /// <param name="url"></param>
        /// <returns></returns>
        public List<FeedItem> GetStationList(string genre, string url, FeedItemDb db)
        {
            // Same query as the overload above, but on the caller's context so the entities can be
            // deleted or edited and then saved by that caller.
            IOrderedQueryable<FeedItem> allFeedItems = (from fi in db.FeedItem
                                                        where fi.Category == FeedItemCategory.Stream.ToString()
                                                        && string.Compare(fi.Genre, genre, true) == 0
                                                        orderby fi.Title
                                                        select fi);

            return new List<FeedItem>(allFeedItems);
        }

        /// <summary>
        /// GetStationUrls
        /// </summary>
        /// <param name="station"></param>
        /// <param name="tmpFilePath"></param>
        /// <returns></returns>
        public List<FeedItem> GetStationUrls(FeedItem station, string tmpFilePath)
        {
            IQueryable<FeedItem> foundStation;

            using (FeedItemDb db = new FeedItemDb(_connectionString))
            {
                // Looks the station up by Link, compared case-insensitively, among stream rows
                // only.
                foundStation = (from fi in db.FeedItem
                                where fi.Category == FeedItemCategory.Stream.ToString()
                                    && string.Compare(fi.Link, station.Link, true) == 0
                                orderby fi.Title
                                select fi);

                // Each FirstOrDefault call enumerates the query again; when nothing matches, null
                // is returned instead of an empty list.
                if (foundStation.FirstOrDefault() != null)
                {
                    PLSHelper plsHelper = new PLSHelper();
                    // Turns the stored playlist text of the first match into a list of FeedItems.
                    return plsHelper.GetFeedItemsFormPlaylist(foundStation.FirstOrDefault().Pls);
                }
                else
                    return null;
            }
        }

        #endregion

        #region UpdateGenreList

        /// <summary>
        /// Updates the Genrelist
        /// </summary>
        /// <param name="items"></param>
        public void UpdateGenreList(List<FeedItem> items)
        {
            // Save culture
            CultureInfo originalCulture = Thread.CurrentThread.CurrentCulture;
            // Set culture
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-AT");

            try
            {
                using (FeedItemDb db = new FeedItemDb(_connectionString))
                {
                    // Loads the existing genres once on this same context, so editing them below
                    // is enough for SubmitChanges to save them.
                    List<FeedItem> feedItems = GetGenreList(string.Empty, db);

                    foreach (FeedItem currentItem in items)
                    {
                        // Matches incoming to stored genres by Link, ignoring case; the lookup
                        // runs in memory over the preloaded list.
                        FeedItem foundEntity = feedItems.FirstOrDefault((i) => { return string.Compare(i.Link, currentItem.Link, true) == 0; });
                        if (foundEntity != null)
                        {
                            foundEntity.Description = currentItem.Description;
                            foundEntity.Guid = currentItem.Guid;
                            foundEntity.Link = currentItem.Link;
                            // PubDate records when the genre was last refreshed, which is what
                            // GetGenreList(url, offsetHours) filters on.
                            foundEntity.PubDate = DateTime.Now;
                            foundEntity.Read = currentItem.Read;
                            foundEntity.Source = currentItem.Source;
                            foundEntity.Title = currentItem.Title;
                            foundEntity.Genre = currentItem.Genre;
                            foundEntity.IsFavorite = currentItem.IsFavorite;
                        }
                        else
                        {
                            // New genres get a fresh Id, the genre category, the current time and
                            // IsFavorite false, whatever the incoming item carried; feedItems is
                            // not extended, so two incoming items with the same new Link are both
                            // inserted.
                            currentItem.Id = Guid.NewGuid();
                            currentItem.Category = FeedItemCategory.Genre.ToString();
                            currentItem.PubDate = DateTime.Now;
                            currentItem.IsFavorite = false;

                            db.FeedItem.InsertOnSubmit(currentItem);
                        }
                    }

                    // One SubmitChanges writes all updates and inserts together.
                    db.SubmitChanges();
                }
            }
            finally
            {
                // Restore culture
                Thread.CurrentThread.CurrentCulture = originalCulture;
            }
        }
        #endregion

        #region UpdateStation

        /// <summary>
        /// UpdateStation
        /// </summary>
        /// <param name="station"></param>
        public void UpdateStation(FeedItem station)
        {
            using (FeedItemDb db = new FeedItemDb(_connectionString))
            {
                // The station is found by Id, not by Link as in the list updates.
                IQueryable<FeedItem> allFeedItems = from fi in db.FeedItem
                                                    where fi.Id == station.Id
                                                    select fi;

                FeedItem storedValue = allFeedItems.FirstOrDefault();

                // If no row has this Id, nothing is changed and the SubmitChanges below has
                // nothing to write.
                if (storedValue != null)
                {
                    storedValue.Description = station.Description;
                    storedValue.Guid = station.Guid;
                    storedValue.Link = station.Link;
                    storedValue.PubDate = DateTime.Now;
                    storedValue.Read = station.Read;
                    storedValue.Source = station.Source;
                    storedValue.Title = station.Title;
                    // Unlike the list updates, Category and Pls are copied from the caller's
                    // object too.
                    storedValue.Category = station.Category;
                    storedValue.Genre = station.Genre;
                    storedValue.Pls = station.Pls;
                    storedValue.IsFavorite = station.IsFavorite;
                }

                db.SubmitChanges();
            }
        }

        /// <summary>
        /// UpdateStationList
        /// </summary>
        /// <param name="items"></param>
        public void UpdateStationList(List<FeedItem> items, string genre, string tmpFilePath, AsyncOperation asyncOp)
        {
            using (FeedItemDb db = new FeedItemDb(_connectionString))
            {
                // Only stations of this genre are considered, so stations of other genres are
                // neither deleted nor matched.
                List<FeedItem> allStations = GetStationList(genre, string.Empty, db);
                // Float counters make the percentage division fractional; the loops do not run
                // when the count is zero, so there is no division by zero.
                float totalCounter = allStations.Count;
                float currentCounter = 0;

                foreach (FeedItem currentItem in allStations)
                {
                    // Progress is reported before the increment, so with 8 stations the third call
                    // sends 2/8*100 = 25; the last call of a loop is below 100, which the explicit
                    // 100 reports after the loop make up for.
                    UpdateProgressMethod(string.Format("Checking Stations\n{0}...{1}", ShortTitle(currentItem.Title), "ok"), Convert.ToInt32(currentCounter / totalCounter * 100), asyncOp);

                    FeedItem foundEntity = items.FirstOrDefault((i) => { return string.Compare(i.Link, currentItem.Link, true) == 0; });
                    // A stored station whose Link does not appear in the incoming list is
                    // scheduled for deletion.
                    if (foundEntity == null)
                    {
                        db.FeedItem.DeleteOnSubmit(currentItem);
                    }

                    currentCounter++;
                }

                // Deletions are saved before updating starts; allStations still holds the deleted
                // entities, but their Links are absent from items, so the loop below never matches
                // them.
                db.SubmitChanges();

                UpdateProgressMethod("Deleting Stations", 100, asyncOp);

                totalCounter = items.Count;
                currentCounter = 0;

                foreach (FeedItem currentItem in items)
                {
                    // Matches each incoming item against the stations loaded before deletion, by
                    // Link ignoring case.
                    FeedItem foundEntity = allStations.FirstOrDefault((i) => { return string.Compare(i.Link, currentItem.Link, true) == 0; });
                    PLSHelper plsHelper = new PLSHelper();

                    if (foundEntity != null)
                    {
                        foundEntity.Description = currentItem.Description;
                        foundEntity.Guid = currentItem.Guid;
                        foundEntity.Link = currentItem.Link;
                        foundEntity.PubDate = DateTime.Now;
                        foundEntity.Read = currentItem.Read;
                        foundEntity.Source = currentItem.Source;
                        foundEntity.Title = currentItem.Title;
                        foundEntity.Category = FeedItemCategory.Stream.ToString();
                        foundEntity.Genre = genre;
                        // The playlist text is fetched again for every existing station, using the
                        // temporary file path, on each refresh.
                        foundEntity.Pls = plsHelper.GetPlsStringFromPlaylist(foundEntity.Link, tmpFilePath);
                        foundEntity.IsFavorite = currentItem.IsFavorite;

                        UpdateProgressMethod(string.Format("Updating Stations\n{0}...{1}", ShortTitle(currentItem.Title), "updated"), Convert.ToInt32(currentCounter / totalCounter * 100), asyncOp);
                    }
                    else
                    {
                        // New stations get a fresh Id, the stream category, the requested genre,
                        // their playlist and IsFavorite false, replacing what the incoming item
                        // carried.
                        currentItem.Id = Guid.NewGuid();
                        currentItem.Category = FeedItemCategory.Stream.ToString();
                        currentItem.Genre = genre;
                        currentItem.Pls = plsHelper.GetPlsStringFromPlaylist(currentItem.Link, tmpFilePath);
                        currentItem.IsFavorite = false;
                        currentItem.PubDate = DateTime.Now;

                        db.FeedItem.InsertOnSubmit(currentItem);

                        // With 3 items processed of 8, the value is 3/8*100 = 37.5, which
                        // Convert.ToInt32 rounds to 38.
                        UpdateProgressMethod(string.Format("Updating Stations\n{0}...{1}", ShortTitle(currentItem.Title), "added"), Convert.ToInt32(currentCounter / totalCounter * 100), asyncOp);
                    }

                    currentCounter++;
                }

                // Updates and inserts are saved together in this second SubmitChanges.
                db.SubmitChanges();

                UpdateProgressMethod("Updating Stations", 100, asyncOp);
            }
        }

        #endregion

        #region Search

        public List<FeedItem> Search(string expression)
        {
            using (FeedItemDb db = new FeedItemDb(_connectionString))
            {
                // Matches rows of any category whose Title or Description contains the expression.
                IOrderedQueryable<FeedItem> allFeedItems = (from fi in db.FeedItem
                                                            where fi.Title.Contains(expression) || fi.Description.Contains(expression)
                                                            orderby fi.Title
                                                            select fi);

                return new List<FeedItem>(allFeedItems);
            }
        }

        #endregion 

        #region Favorite

        public List<FeedItem> GetFavoritesList()
        {
            IOrderedQueryable<FeedItem> allFeedItems;

            using (FeedItemDb db = new FeedItemDb(_connectionString))
            {
                // IsFavorite is nullable; rows with null are treated as not favorite.
                allFeedItems = (from fi in db.FeedItem
                                where fi.Category == FeedItemCategory.Stream.ToString()
                                && fi.IsFavorite != null && fi.IsFavorite == true
                                orderby fi.Title
                                select fi);

                return new List<FeedItem>(allFeedItems);
            }
        }

        public void ToggleFavorite(Guid id)
        {
            using (FeedItemDb db = new FeedItemDb(_connectionString))
            {
                IQueryable<FeedItem> allFeedItems = from fi in db.FeedItem
                                                    where fi.Id == id
                                                    select fi;

                FeedItem storedValue = allFeedItems.FirstOrDefault();

                if (storedValue != null)
                {
                    // Null is normalised to false first, so a never-set favorite becomes true
                    // after the toggle.
                    if(storedValue.IsFavorite == null)
                        storedValue.IsFavorite = false;
                    
                    storedValue.IsFavorite = !storedValue.IsFavorite;

                    // Only saved when a row with this Id exists; an unknown Id does nothing.
                    db.SubmitChanges();
                }
            }
        }

        #endregion

        #region Utils
        private void UpdateProgressMethod(string message, int progress, AsyncOperation asyncOp)
        {
            // Events are raised only when someone has subscribed and an AsyncOperation was passed,
            // so a null asyncOp silences all progress from UpdateStationList.
            if (OnUpdateProgress != null && asyncOp != null)
            {
                OnUpdateProgress(message, progress, asyncOp);
            }
        }

        private static string ShortTitle(string title)
        {
            // Caps titles at 10 characters for progress messages; "Smooth Jazz Lounge" becomes
            // "Smooth Jaz".
            return title.Length > 10 ? title.Substring(0, 10) : title;
        }

        #endregion

        #endregion
    }
}
