/*
 * Checks DatabaseBuslogicManager against a filled or an empty database. Genre and station lists
 * come back ordered by title, and genre names and links match regardless of case. The update calls
 * merge new items by link, drop stations no longer listed and report progress only when given an
 * async operation. The last test checks that unknown links, unreachable playlists and unknown ids
 * give null or change nothing instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Garrador.Yawr.Buslogic;
using Garrador.Yawr.Entities;
using Xunit;

namespace Garrador.Yawr.Tests
{
    public class DatabaseBuslogicManagerTests
    {
        [Fact]
        public void Gives_genres_stations_and_stream_urls()
        {
            DatabaseBuslogicManager manager = Site.FilledDatabase();

            Assert.Equal(new[] { "Jazz", "Rock" }, manager.GetGenreList(string.Empty).Select(g => g.Title));
            // The filled database holds two genres: an argument of 1 gives none, and -1 gives
            // both.
            Assert.Empty(manager.GetGenreList(string.Empty, 1));
            Assert.Equal(2, manager.GetGenreList(string.Empty, -1).Count);

            // Lower- and upper-case letters in the genre name don't matter.
            List<FeedItem> stations = manager.GetStationList("rOCK", string.Empty);
            Assert.Equal(new[] { "Classic Rock", "Rock FM" }, stations.Select(s => s.Title));
            // The station is found by its link even when that link is upper-cased, and its stored
            // playlist gives two urls.
            Assert.Equal(new[] { Site.Url + "rockfm", Site.Url + "rockfm2" },
                         manager.GetStationUrls(new FeedItem { Link = stations[1].Link.ToUpper() }, Site.Tmp()).Select(u => u.Link));
        }

        [Fact]
        public void Updates_genres_and_stations()
        {
            DatabaseBuslogicManager manager = new DatabaseBuslogicManager(Site.NewDatabase());
            manager.UpdateGenreList(new List<FeedItem> { Item("Rock", "rock.xml") });
            // ROCK.xml matches the stored rock.xml, so Rock is renamed instead of a third genre
            // being added, and Jazz is added.
            manager.UpdateGenreList(new List<FeedItem> { Item("Rock and Roll", "ROCK.xml"), Item("Jazz", "jazz.xml") });
            Assert.Equal(new[] { "Jazz", "Rock and Roll" }, manager.GetGenreList(string.Empty).Select(g => g.Title));

            List<int> progress = new List<int>();
            manager.OnUpdateProgress += (message, percent, asyncOp) => progress.Add(percent);
            // With a null operation, no progress is reported.
            manager.UpdateStationList(new List<FeedItem> { Item("Rock FM", "rockfm.pls"), Item("Gone", "gone.pls") }, "Rock", Site.Tmp(), null);
            Assert.Empty(progress);
            manager.UpdateStationList(new List<FeedItem> { Item("Rock FM Live", "rockfm.pls"), Item("Classic Rock", "classic.pls") },
                                      "Rock", Site.Tmp(), AsyncOperationManager.CreateOperation(null));
            // Given an operation, progress is reported and ends at 100.
            Assert.Equal(100, progress.Last());

            List<FeedItem> stations = manager.GetStationList("Rock", string.Empty);
            // Gone, absent from the second list, is removed, and Rock FM takes its new title
            // through the matching link.
            Assert.Equal(new[] { "Classic Rock", "Rock FM Live" }, stations.Select(s => s.Title));
            Assert.Equal(new[] { Site.Url + "classic" }, manager.GetStationUrls(stations[0], Site.Tmp()).Select(u => u.Link));

            stations[0].Description = "changed";
            stations[0].Pls = string.Empty;
            manager.UpdateStation(stations[0]);
            Assert.Equal("changed", manager.GetStationList("Rock", string.Empty)[0].Description);
            // With an empty Pls, the station gives no urls.
            Assert.Null(manager.GetStationUrls(stations[0], Site.Tmp()));
        }

        [Fact]
        public void Searches_and_toggles_favorites()
        {
            DatabaseBuslogicManager manager = Site.FilledDatabase();

            Assert.Equal(new[] { "Classic Rock", "Rock", "Rock FM" }, manager.Search("ROCK").Select(i => i.Title));
            Assert.Equal(new[] { "Jazz" }, manager.Search("jazz radio").Select(i => i.Title));

            FeedItem station = manager.GetStationList("Rock", string.Empty)[1];
            manager.ToggleFavorite(station.Id);
            Assert.Equal(new[] { "Rock FM" }, manager.GetFavoritesList().Select(i => i.Title));
            manager.ToggleFavorite(station.Id);
            Assert.Empty(manager.GetFavoritesList());
        }

        [Fact]
        public void Unknown_stations_and_ids_change_and_give_nothing()
        {
            DatabaseBuslogicManager manager = Site.FilledDatabase();

            Assert.Null(manager.GetStationUrls(new FeedItem { Link = Site.Url + "rock.xml" }, Site.Tmp()));
            // A station whose playlist can't be fetched is still stored, under the new genre Pop,
            // but it gives no urls.
            manager.UpdateStationList(new List<FeedItem> { Item("Silent", "missing.pls") }, "Pop", Site.Tmp(), null);
            Assert.Null(manager.GetStationUrls(manager.GetStationList("Pop", string.Empty).Single(), Site.Tmp()));

            manager.ToggleFavorite(Guid.NewGuid());
            // Neither call finds its id, so nothing is marked or inserted.
            manager.UpdateStation(new FeedItem { Id = Guid.NewGuid(), Title = "Nowhere", Category = FeedItemCategory.Stream.ToString() });
            Assert.Empty(manager.GetFavoritesList());
            Assert.Empty(manager.Search("Nowhere"));
        }

        private static FeedItem Item(string title, string link)
        {
            return new FeedItem { Title = title, Link = Site.Url + link, Description = title };
        }
    }
}
