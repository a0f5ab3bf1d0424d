/*
 * Tests ShoutCastManager as a step walker over a database or the online directory. The selected
 * item's category sets the current state, GetNextStep goes from genre to stations to urls, and
 * GetPreviousStep walks back. The async forms report through completed events. Other tests cover
 * empty or missing input, UpdateAsync storing stations and playlists into the database, search,
 * favorites and playback of a selected url.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Garrador.Yawr.Buslogic;
using Garrador.Yawr.Entities;
using Garrador.Yawr.Pls;
using Garrador.Yawr.ShoutCast;
using Xunit;

namespace Garrador.Yawr.Tests
{
    public class ShoutCastManagerTests
    {
        private static readonly Uri Genres = new Uri(Site.Url + "genres.xml");

        [Fact]
        public void Walks_stored_genres_stations_and_urls_forth_and_back()
        {
            ShoutCastManager manager = new ShoutCastManager(Genres, Site.Tmp(), Site.FilledDatabase());
            List<FeedItem> list;
            // With nothing selected, the state is BaseFeed.
            Assert.Equal(FeedItemCategory.BaseFeed, manager.GetCurrentState());

            List<FeedItem> genres = manager.GetBaseStep();
            Assert.Equal(new[] { "Jazz", "Rock" }, Titles(genres));
            Assert.Empty(manager.GetBaseStep(1));
            // As with the database: 1 gives no genres, and -1 gives both.
            Assert.Equal(2, manager.GetBaseStep(-1).Count);

            manager.SelectedFeedItem = genres[1];
            // The state follows the selected item's Category, so a genre gives Genre.
            Assert.Equal(FeedItemCategory.Genre, manager.GetCurrentState());
            Assert.True(manager.GetNextStep(out list));
            Assert.Equal(new[] { "Classic Rock", "Rock FM" }, Titles(list));
            Assert.Equal(Titles(list), Titles(manager.GetStationList("Rock")));

            manager.SelectedFeedItem = list[1];
            Assert.Equal(FeedItemCategory.Station, manager.GetCurrentState());
            // With a station selected, GetCurrentGenreItem gives back that same station instance.
            Assert.Same(list[1], manager.GetCurrentGenreItem());
            Assert.True(manager.GetNextStep(out list));
            Assert.Equal(new[] { Site.Url + "rockfm", Site.Url + "rockfm2" }, list.Select(u => u.Link));

            manager.SelectedFeedItem = list[0];
            Assert.Equal(FeedItemCategory.Url, manager.GetCurrentState());
            // A url has no next step, while its previous step is the stations of its genre.
            Assert.False(manager.GetNextStep(out list));
            Assert.True(manager.GetPreviousStep(out list));
            Assert.Equal(new[] { "Classic Rock", "Rock FM" }, Titles(list));

            manager.SelectedFeedItem = list[1];
            // From a station, the previous step is the genre list.
            Assert.True(manager.GetPreviousStep(out list));
            Assert.Equal(new[] { "Jazz", "Rock" }, Titles(list));
        }

        [Fact]
        public void Walks_the_online_directory()
        {
            ShoutCastManager manager = new ShoutCastManager(Genres, Site.Tmp(), new OnlineBuslogicManager());
            List<FeedItem> list = manager.GetBaseStep();
            // The online manager keeps the feed's order, Rock before Jazz, where the database
            // sorts by title.
            Assert.Equal(new[] { "Rock", "Jazz" }, Titles(list));

            manager.SelectedFeedItem = list[0];
            Assert.True(manager.GetNextStep(out list));
            Assert.Equal(new[] { "Rock FM", "Classic Rock" }, Titles(list));

            manager.SelectedFeedItem = list[1];
            Assert.True(manager.GetNextStep(out list));
            Assert.Equal(new[] { Site.Url + "classic" }, list.Select(u => u.Link));

            // The online manager has no stored data, so search and favorites are empty.
            Assert.Empty(manager.Search("Rock"));
            Assert.Empty(manager.GetFavoritesList());
        }

        [Fact]
        public void Steps_without_a_selection_or_a_feed_are_empty()
        {
            ShoutCastManager manager = new ShoutCastManager(new Uri(Site.Url + "missing.xml"), Site.Tmp(), new OnlineBuslogicManager());
            List<FeedItem> list;
            // An unreachable base feed gives an empty list, not null. With nothing selected,
            // GetNextStep gives false and a null list.
            Assert.Empty(manager.GetBaseStep());
            Assert.False(manager.GetNextStep(out list));
            Assert.Null(list);
            Assert.False(manager.GetPreviousStep(out list));

            manager.SelectedFeedItem = new FeedItem { Title = "Missing", Link = Site.Url + "missing.pls", Category = FeedItemCategory.Station.ToString() };
            // A station whose playlist can't be fetched has no next step.
            Assert.False(manager.GetNextStep(out list));
            manager.SelectedFeedItem = null;
            Assert.Equal(FeedItemCategory.BaseFeed, manager.GetCurrentState());
            // Without a base url, the base step is empty too.
            manager.ShoutCastBaseUrl = null;
            Assert.Empty(manager.GetBaseStep());
        }

        [Fact]
        public void Async_steps_raise_their_completed_events()
        {
            // A plain SynchronizationContext posts callbacks to the thread pool, so the completed
            // events can arrive while this thread blocks on the wait handle.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            ShoutCastManager manager = new ShoutCastManager(Genres, Site.Tmp(), Site.FilledDatabase());
            GetStepCompletedEventArgs step = null;
            AutoResetEvent done = new AutoResetEvent(false);
            manager.GetBaseStepCompleted += (sender, e) => { step = e; done.Set(); };
            manager.GetNextStepCompleted += (sender, e) => { step = e; done.Set(); };
            manager.GetPrevStepCompleted += (sender, e) => { step = e; done.Set(); };
            // run starts one async step and waits up to 30 seconds for its completed event. It
            // then checks that no error came and returns the event args. The Guid each start
            // method returns is ignored.
            Func<Func<Guid>, GetStepCompletedEventArgs> run = start => { start(); Assert.True(done.WaitOne(30000)); Assert.Null(step.Error); return step; };

            Assert.Equal(new[] { "Jazz", "Rock" }, Titles(run(manager.GetBaseStepAsync).FeedList));
            // CurrentState names the kind of items listed, so after the base step it is Genre.
            Assert.Equal(FeedItemCategory.Genre, step.CurrentState);

            manager.SelectedFeedItem = step.FeedList[1];
            Assert.Equal(new[] { "Classic Rock", "Rock FM" }, Titles(run(manager.GetNextStepAsync).FeedList));
            Assert.Equal(FeedItemCategory.Station, step.CurrentState);
            // CurrentGenreUrl is the selected genre's link.
            Assert.Equal(Site.Url + "rock.xml", step.CurrentGenreUrl);

            manager.SelectedFeedItem = step.FeedList[1];
            Assert.Equal(Site.Url + "rockfm", run(manager.GetNextStepAsync).FeedList[0].Link);
            Assert.Equal(FeedItemCategory.Url, step.CurrentState);

            manager.SelectedFeedItem = step.FeedList[0];
            // Stepping back from a url lists the stations again, and stepping back from a station
            // lists the genres.
            Assert.Equal(new[] { "Classic Rock", "Rock FM" }, Titles(run(manager.GetPrevStepAsync).FeedList));
            Assert.Equal(FeedItemCategory.Station, step.CurrentState);

            manager.SelectedFeedItem = step.FeedList[0];
            Assert.Equal(new[] { "Jazz", "Rock" }, Titles(run(manager.GetPrevStepAsync).FeedList));
            Assert.Equal(FeedItemCategory.Genre, step.CurrentState);
        }

        [Fact]
        public void UpdateAsync_stores_a_genres_stations_and_a_stations_playlist()
        {
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            DatabaseBuslogicManager database = new DatabaseBuslogicManager(Site.NewDatabase());
            // The new database holds only the online genres, and stations get stored by
            // UpdateAsync.
            database.UpdateGenreList(new OnlineBuslogicManager().GetGenreList(Genres.AbsoluteUri));
            ShoutCastManager manager = new ShoutCastManager(Genres, Site.Tmp(), database);
            UpdateCompletedEventArgs update = null;
            AutoResetEvent done = new AutoResetEvent(false);
            ManualResetEvent progress = new ManualResetEvent(false);
            manager.UpdateProgressChanged += (sender, e) => progress.Set();
            manager.UpdateCompleted += (sender, e) => { update = e; done.Set(); };
            List<FeedItem> list;

            // The database sorts genres by title, so item 0 is Jazz, whose only station in the
            // feed is Smooth Jazz.
            manager.SelectedFeedItem = manager.GetBaseStep()[0];
            manager.UpdateAsync();
            // Both the completed event and at least one progress event must arrive.
            Assert.True(done.WaitOne(30000) && progress.WaitOne(30000));
            Assert.Null(update.Error);
            Assert.Equal(new[] { "Smooth Jazz" }, Titles(update.FeedList));
            Assert.True(manager.GetNextStep(out list));
            Assert.Equal(new[] { "Smooth Jazz" }, Titles(list));

            // Clearing Pls makes the station give no urls until UpdateAsync, run with that station
            // selected, fetches and stores its playlist again.
            list[0].Pls = string.Empty;
            database.UpdateStation(list[0]);
            manager.SelectedFeedItem = list[0];
            Assert.False(manager.GetNextStep(out list));
            manager.UpdateAsync();
            Assert.True(done.WaitOne(30000));
            Assert.True(manager.GetNextStep(out list));
            Assert.Equal(Site.Url + "smooth", list.Single().Link);
        }

        [Fact]
        public void Searches_toggles_favorites_and_plays_a_selected_url()
        {
            ShoutCastManager manager = new ShoutCastManager(Genres, Site.Tmp(), Site.FilledDatabase());
            List<string> status = new List<string>();
            manager.OnPlayerStatusTextChanged += status.Add;

            // Search ignores case and lists genres and stations together, ordered by title.
            Assert.Equal(new[] { "Classic Rock", "Rock", "Rock FM" }, Titles(manager.Search("rock")));
            manager.SelectedFeedItem = manager.GetStationList("Rock")[1];
            // ToggleFavorite acts on the selected station.
            manager.ToggleFavorite();
            Assert.Equal(new[] { "Rock FM" }, Titles(manager.GetFavoritesList()));

            manager.PlayUrl();
            // With a station instead of a url selected, PlayUrl raises no status.
            Assert.Empty(status);
            manager.SelectedFeedItem = new PLSHelper().GetFeedItemsFormPlaylist(Site.Url + "rockfm.pls", Site.Tmp())[0];
            manager.PlayUrl();
            Assert.Equal(new[] { "Buffering...", "Yawr Test Radio" }, status);
            Assert.Equal("Yawr Test Radio", manager.MediaName);
            Assert.Equal("128", manager.MediaBitrate);
            manager.Pause();
            manager.Stop();
            // Pause adds an empty status text, and Stop adds none.
            Assert.Equal(new[] { "Buffering...", "Yawr Test Radio", string.Empty }, status);
        }

        private static IEnumerable<string> Titles(List<FeedItem> items)
        {
            return items.Select(i => i.Title);
        }
    }
}
