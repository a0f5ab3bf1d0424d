/*
 * Creates the FeedItem database from FeedItem.sql when it does not exist, fills it with the genre
 * list read from the configured directory url, then walks it through ShoutCastManager: genres, the
 * stations of the last genre, the stream urls of the first station, and finally plays the first
 * url. Each step reads the list returned by the step before. The stations step has to wait until
 * UpdateAsync has stored the genre's stations.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlServerCe;
using System.IO;
using System.Threading;
using Garrador.Yawr.Buslogic;
using Garrador.Yawr.Entities;
using Garrador.Yawr.ShoutCast;

namespace Garrador.Yawr.Example
{
    /// <summary>
    /// Stores the directory's genres in a database, then walks genres, stations and stream urls with ShoutCastManager and plays one.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Uri baseUrl = new Uri(ConfigurationManager.AppSettings["ShoutCastBaseUrl"]);
            string connectionString = ConfigurationManager.AppSettings["ConnectionString"];

            // The context is disposed before the managers open their own connections, and the
            // schema script runs only on a freshly created database.
            using (FeedItemDb db = new FeedItemDb(connectionString))
                if (!db.DatabaseExists())
                {
                    new SqlCeEngine(connectionString).CreateDatabase();
                    db.ExecuteCommand(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FeedItem.sql")));
                }

            DatabaseBuslogicManager database = new DatabaseBuslogicManager(connectionString);
            database.UpdateGenreList(new OnlineBuslogicManager().GetGenreList(baseUrl.AbsoluteUri));

            ShoutCastManager manager = new ShoutCastManager(baseUrl, Path.GetTempFileName(), database);
            // UpdateAsync returns at once. This event, set by UpdateCompleted, lets Main block
            // until the stations are stored, so GetNextStep can read them.
            ManualResetEvent updated = new ManualResetEvent(false);
            manager.UpdateCompleted += (sender, e) => updated.Set();
            manager.OnPlayerStatusTextChanged += status => Console.WriteLine("Player: " + status);

            List<FeedItem> list = manager.GetBaseStep();
            Print("Genres", list);

            // Needs at least one genre: with an empty list, Count - 1 is -1 and the index throws.
            manager.SelectedFeedItem = list[list.Count - 1];
            manager.UpdateAsync();
            updated.WaitOne();
            manager.GetNextStep(out list);
            Print("Stations of " + manager.SelectedFeedItem.Title, list);

            manager.SelectedFeedItem = list[0];
            manager.GetNextStep(out list);
            Print("Stream urls of " + manager.SelectedFeedItem.Title, list);

            manager.SelectedFeedItem = list[0];
            manager.PlayUrl();
            Console.WriteLine("Playing: {0} ({1})", manager.MediaName, manager.SelectedFeedItem.Link);
            manager.Stop();
        }

        private static void Print(string heading, List<FeedItem> items)
        {
            Console.WriteLine(heading + ":");
            foreach (FeedItem item in items)
                Console.WriteLine("  " + item.Title + "  " + item.Link);
        }
    }
}
