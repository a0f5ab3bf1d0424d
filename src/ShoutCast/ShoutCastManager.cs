/*
 * Drives a browse-and-play flow over ShoutCast data with three levels: genres at the base,
 * stations within a genre, and stream URLs within a station. The current level is read from the
 * selected FeedItem's Category string. Data comes from an IBuslogicManager, and playback goes
 * through a StreamPlayer whose status and media events are re-raised. Each navigation step has two
 * forms. The blocking form returns a list directly. The event-based asynchronous form starts a
 * worker delegate, keeps its AsyncOperation in _userStateToLifetime under a Guid, and posts the
 * result back through a SendOrPostCallback that raises a completion event. Callers set
 * SelectedFeedItem before asking for the next or previous step, because both forms read it at call
 * time.
 */
using System;
using System.Collections.Generic;
using Garrador.Yawr.Buslogic;
using Garrador.Yawr.Entities;
using Garrador.Yawr.Player;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using Garrador.Yawr.Pls;
using System.Linq;

namespace Garrador.Yawr.ShoutCast
{
    /// <summary>
    /// Signature for the three step-completion events, whose args carry the fetched list, the
    /// category reached and the genre URL and name.
    /// </summary>
    public delegate void GetStepCompletedEventHandler(object sender, GetStepCompletedEventArgs e);
    public delegate void UpdateCompletedEventHandler(object sender, UpdateCompletedEventArgs e);
    public delegate void UpdateProgressChangedEventHandler(object sender, UpdateProgressEventArgs e);

    public class ShoutCastManager
    {
        /// <summary>
        /// Player's current media name, or an empty string when there is no player.
        /// </summary>
        public string MediaName
        {
            get
            {
                if (_player != null)
                    return _player.MediaName;
                else
                    return string.Empty;
            }
        }
        /// <summary>
        /// Player's current bitrate text, or an empty string when there is no player.
        /// </summary>
        public string MediaBitrate
        {
            get
            {
                if (_player != null)
                    return _player.MediaBitrate;
                else
                    return string.Empty;
            }
        }
        /// <summary>
        /// Root feed URL. When it is null, the genre-list methods return an empty list without
        /// calling the manager, and GetBaseStepAsync hands null to its worker, which then reports
        /// an empty list.
        /// </summary>
        public Uri ShoutCastBaseUrl { get; set; }

        /// <summary>
        /// Path handed to the manager and the PLS helper whenever a station's playlist has to be
        /// fetched or parsed.
        /// </summary>
        private readonly string _tmpPlsFilePath;

        private StreamPlayer _player;

        /// <summary>
        /// Set only by the SelectedFeedItem setter when a Station item is chosen, and by
        /// BaseStepCompleted. GetPreviousStep and GetPrevStepAsync read its Genre and Link to
        /// rebuild the station list one level up.
        /// </summary>
        private FeedItem _currentGenreItem;
        private FeedItem _selectedFeedItem;

        public FeedItem SelectedFeedItem
        {
            get { return _selectedFeedItem; }
            set
            {
                _selectedFeedItem = value;
                // Category holds an enum member name, so it is compared with ToString(). Only
                // Station items overwrite _currentGenreItem, so it keeps the last station picked
                // even after moving down to that station's URLs, which is what the previous-step
                // methods rely on.
                if (_selectedFeedItem != null && _selectedFeedItem.Category == FeedItemCategory.Station.ToString())
                    _currentGenreItem = _selectedFeedItem;
            }
        }
        public IBuslogicManager Manager { get; set; }

        /// <summary>
        /// Subscribes to the manager's progress event, so progress the manager reports for any
        /// AsyncOperation is re-posted through UpdateProgressMethod. InitializeDelegates runs last
        /// so the post-back callbacks exist before any async call.
        /// </summary>
        public ShoutCastManager(Uri shoutCastBaseUrl, string tmpPlayListFile, IBuslogicManager man)
        {
            ShoutCastBaseUrl = shoutCastBaseUrl;
            _tmpPlsFilePath = tmpPlayListFile;
            _player = new StreamPlayer();
            _player.OnStatusTextChanged += new PlayerStatusChangedEventHandler(_player_OnStatusTextChanged);
            _player.OnMediaChanged += new MethodInvoker(_player_OnMediaChanged);
            Manager = man;
            Manager.OnUpdateProgress += new UpdateProgressMethodDelegate(UpdateProgressMethod);
            InitializeDelegates();
        }

        /// <summary>
        /// Same wiring as the other constructor, except that the player is built with the given
        /// form.
        /// </summary>
        public ShoutCastManager(Uri shoutCastBaseUrl, string tmpPlayListFile, IBuslogicManager man, Form form)
        {
            ShoutCastBaseUrl = shoutCastBaseUrl;
            _tmpPlsFilePath = tmpPlayListFile;
            _player = new StreamPlayer(form);
            _player.OnStatusTextChanged += new PlayerStatusChangedEventHandler(_player_OnStatusTextChanged);
            _player.OnMediaChanged += new MethodInvoker(_player_OnMediaChanged);
            Manager = man;
            Manager.OnUpdateProgress += new UpdateProgressMethodDelegate(UpdateProgressMethod);
            InitializeDelegates();
        }

        /// <summary>
        /// Binds each post-back callback to the handler that raises the matching public event. It
        /// is virtual, so a subclass can substitute handlers, and both constructors call it.
        /// </summary>
        protected virtual void InitializeDelegates()
        {
            onBaseStepCompletedDelegate = BaseStepCompleted;
            onNextStepCompletedDelegate = NextStepCompleted;
            onPrevStepCompletedDelegate = PrevStepCompleted;
            onUpdateCompletedDelegate = UpdateCompletedHandler;
            onUpdateProgressDelegate = UpdateProgressHandler;
        }

        /// <summary>
        /// Parses the selected item's Category back into the enum; Enum.Parse throws
        /// ArgumentException if the string is not a member name. With nothing selected the state is
        /// BaseFeed.
        /// </summary>
        public FeedItemCategory GetCurrentState()
        {
            if (SelectedFeedItem != null)
                return (FeedItemCategory)Enum.Parse(typeof(FeedItemCategory), SelectedFeedItem.Category);
            else
                return FeedItemCategory.BaseFeed;
        }

        /// <summary>
        /// Returns the remembered station item or the item built by BaseStepCompleted, or null if
        /// neither has happened yet.
        /// </summary>
        public FeedItem GetCurrentGenreItem()
        {
            return _currentGenreItem;
        }

        /// <summary>
        /// Plays only when the selection is a Url item whose Link parses through UriParser. In
        /// every other case it returns without doing anything.
        /// </summary>
        public void PlayUrl()
        {
            if (SelectedFeedItem != null && SelectedFeedItem.Category == FeedItemCategory.Url.ToString())
            {
                Uri uri;
                if (UriParser.Parse(SelectedFeedItem.Link, out uri))
                    _player.Play(uri);
            }
        }

        public void Stop()
        {
            _player.Stop();
        }

        public void Pause()
        {
            _player.Pause();
        }

        /// <summary>
        /// Turns a null result from the manager into an empty list so callers can enumerate without
        /// a null check. A non-null result is returned as the same instance.
        /// </summary>
        public List<FeedItem> Search(string expression)
        {
            List<FeedItem> list = new List<FeedItem>();
            List<FeedItem> stationList = Manager.Search(expression);
            if (stationList != null)
                list = stationList;

            return list;
        }

        public List<FeedItem> GetFavoritesList()
        {
            List<FeedItem> list = new List<FeedItem>();
            List<FeedItem> stationList = Manager.GetFavoritesList();
            if (stationList != null)
                list = stationList;

            return list;
        }

        /// <summary>
        /// Only a Station selection can be toggled, and the manager receives just its Id.
        /// </summary>
        public void ToggleFavorite()
        {
            if (SelectedFeedItem != null && SelectedFeedItem.Category == FeedItemCategory.Station.ToString())
            {
                Manager.ToggleFavorite(SelectedFeedItem.Id);
            }
        }

        /// <summary>
        /// Passes an empty string as the link argument, so only the genre name reaches the manager.
        /// </summary>
        public List<FeedItem> GetStationList(string genre)
        {
            return Manager.GetStationList(genre, string.Empty);
        }

        /// <summary>
        /// Synchronous genre fetch for the base level. The result is empty when no base URL is set
        /// or the manager returns null.
        /// </summary>
        public List<FeedItem> GetBaseStep()
        {
            List<FeedItem> list = new List<FeedItem>();
            if (ShoutCastBaseUrl != null)
            {
                List<FeedItem> genreList = Manager.GetGenreList(ShoutCastBaseUrl.AbsoluteUri);
                if (genreList != null)
                    list = genreList;
            }
            return list;
        }

        /// <summary>
        /// Variant that forwards offsetHours to the manager. A fresh empty list replaces an empty
        /// result as well as a null one.
        /// </summary>
        public List<FeedItem> GetBaseStep(int offsetHours)
        {
            List<FeedItem> list = new List<FeedItem>();
            if (ShoutCastBaseUrl != null)
            {
                List<FeedItem> genreList = Manager.GetGenreList(ShoutCastBaseUrl.AbsoluteUri, offsetHours);
                if (genreList != null && genreList.Count > 0)
                    list = genreList;
            }
            return list;
        }

        /// <summary>
        /// Moves one level down from the selection. A Station yields its stream URLs, read via the
        /// temp playlist path. A Genre yields its stations, using Title as the genre and Link as
        /// its address. It returns false with a null list when nothing is selected, when the
        /// category is anything else, or when the station has no URLs. An empty station list still
        /// counts as success for a Genre.
        /// </summary>
        public bool GetNextStep(out List<FeedItem> feedList)
        {
            if (SelectedFeedItem != null)
            {
                if (SelectedFeedItem.Category == FeedItemCategory.Station.ToString())
                {
                    List<FeedItem> urlList = Manager.GetStationUrls(SelectedFeedItem, _tmpPlsFilePath);
                    if (urlList != null && urlList.Count > 0)
                    {
                        feedList = urlList;
                        return true;
                    }
                }
                else if (SelectedFeedItem.Category == FeedItemCategory.Genre.ToString())
                {
                    List<FeedItem> stationList = Manager.GetStationList(SelectedFeedItem.Title, SelectedFeedItem.Link);
                    if (stationList != null)
                    {
                        feedList = stationList;
                        return true;
                    }
                }
            }

            feedList = null;
            return false;
        }

        /// <summary>
        /// Moves one level up. From a Url it goes back to the stations of _currentGenreItem; from a
        /// Station it goes back to the genre list, which is reported as success even when empty.
        /// The Url branch needs _currentGenreItem, which the setter fills whenever a station was
        /// selected earlier.
        /// </summary>
        public bool GetPreviousStep(out List<FeedItem> feedList)
        {
            if (SelectedFeedItem != null)
            {
                if (SelectedFeedItem.Category == FeedItemCategory.Url.ToString())
                {
                    List<FeedItem> stationList = Manager.GetStationList(_currentGenreItem.Genre, _currentGenreItem.Link);
                    if (stationList != null && stationList.Count > 0)
                    {
                        feedList = stationList;
                        return true;
                    }
                }
                else if (SelectedFeedItem.Category == FeedItemCategory.Station.ToString())
                {
                    feedList = GetBaseStep();
                    return true;
                }
            }

            feedList = null;
            return false;
        }

        /// <summary>
        /// Starts the update on a thread-pool thread through delegate BeginInvoke and returns the
        /// Guid that identifies it as the user state in UpdateCompleted. SelectedFeedItem is
        /// captured now, so changing the selection afterwards does not affect the running update.
        /// </summary>
        public virtual Guid UpdateAsync()
        {
            Guid taskId = Guid.NewGuid();
            // CreateOperation captures the current SynchronizationContext. When this is called on
            // the UI thread, the completion and progress events are raised back on that thread.
            AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(taskId);
            // The table is shared by every in-flight operation, and the completion methods remove
            // entries on worker threads, hence the lock.
            lock (_userStateToLifetime.SyncRoot)
            {
                _userStateToLifetime[taskId] = asyncOp;
            }
            UpdateWorkerEventHandler workerDelegate = UpdateWorker;
            workerDelegate.BeginInvoke(SelectedFeedItem, asyncOp, null, null);
            return taskId;
        }

        /// <summary>
        /// The worker receives BaseFeed as the start state and an empty genre; the result arrives
        /// through GetBaseStepCompleted.
        /// </summary>
        public virtual Guid GetBaseStepAsync()
        {
            Guid taskId = Guid.NewGuid();
            AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(taskId);
            lock (_userStateToLifetime.SyncRoot)
            {
                _userStateToLifetime[taskId] = asyncOp;
            }
            WorkerEventHandler workerDelegate = GetBaseStepWorker;
            workerDelegate.BeginInvoke(ShoutCastBaseUrl, string.Empty, FeedItemCategory.BaseFeed, asyncOp, null, null);
            return taskId;
        }

        public virtual Guid GetNextStepAsync()
        {
            Guid taskId = Guid.NewGuid();
            AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(taskId);
            lock (_userStateToLifetime.SyncRoot)
            {
                _userStateToLifetime[taskId] = asyncOp;
            }
            WorkerEventHandler workerDelegate = GetNextStepWorker;
            // Defaults used when nothing is selected: a null baseUrl makes the worker skip
            // fetching and report an empty list with BaseFeed as the state.
            Uri baseUrl = null;
            string genre = string.Empty;
            FeedItemCategory currentState = FeedItemCategory.BaseFeed;
            if (SelectedFeedItem != null)
            {
                // new Uri throws UriFormatException here, on the caller's thread and before the
                // worker starts, if Link is not an absolute URI.
                baseUrl = new Uri(SelectedFeedItem.Link);
                currentState = (FeedItemCategory)Enum.Parse(typeof(FeedItemCategory), SelectedFeedItem.Category);
                genre = SelectedFeedItem.Title;
            }
            workerDelegate.BeginInvoke(baseUrl, genre, currentState, asyncOp, null, null);
            return taskId;
        }

        public virtual Guid GetPrevStepAsync()
        {
            Guid taskId = Guid.NewGuid();
            AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(taskId);
            lock (_userStateToLifetime.SyncRoot)
            {
                _userStateToLifetime[taskId] = asyncOp;
            }
            WorkerEventHandler workerDelegate = GetPrevStepWorker;
            Uri baseUrl = null;
            string genre = string.Empty;
            FeedItemCategory currentState = FeedItemCategory.BaseFeed;
            // Both values are needed. Link and Genre come from the remembered station item, while
            // the state comes from the current selection.
            if (SelectedFeedItem != null && _currentGenreItem != null)
            {
                baseUrl = new Uri(_currentGenreItem.Link);
                currentState = (FeedItemCategory)Enum.Parse(typeof(FeedItemCategory), SelectedFeedItem.Category);
                genre = _currentGenreItem.Genre;
            }
            workerDelegate.BeginInvoke(baseUrl, genre, currentState, asyncOp, null, null);
            return taskId;
        }

        /// <summary>
        /// Same logic as the public GetNextStep but for an explicit item. Update calls it on a
        /// separate manager instance, so the shared selection is neither read nor changed.
        /// </summary>
        private bool GetNextStep(out List<FeedItem> feedList, FeedItem feedItem)
        {
            if (feedItem != null)
            {
                if (feedItem.Category == FeedItemCategory.Station.ToString())
                {
                    List<FeedItem> urlList = Manager.GetStationUrls(feedItem, _tmpPlsFilePath);
                    if (urlList != null && urlList.Count > 0)
                    {
                        feedList = urlList;
                        return true;
                    }
                }
                else if (feedItem.Category == FeedItemCategory.Genre.ToString())
                {
                    List<FeedItem> stationList = Manager.GetStationList(feedItem.Title, feedItem.Link);
                    if (stationList != null)
                    {
                        feedList = stationList;
                        return true;
                    }
                }
            }

            feedList = null;
            return false;
        }

        /// <summary>
        /// Refreshes stored data for the item. For a Genre, a throwaway ShoutCastManager backed by
        /// OnlineBuslogicManager fetches the live station list, and this instance's Manager stores
        /// it under the genre title, reporting progress through asyncOp. For a Station, the
        /// playlist at Link is read into a PLS string and saved on the item. The return value is a
        /// new list sorted by Title, which is empty for a Station.
        /// </summary>
        private List<FeedItem> Update(FeedItem feedItem, AsyncOperation asyncOp)
        {
            List<FeedItem> feedList = new List<FeedItem>();

            if (feedItem != null)
            {
                if (feedItem.Category == FeedItemCategory.Genre.ToString())
                {
                    ShoutCastManager fm = new ShoutCastManager(ShoutCastBaseUrl, _tmpPlsFilePath, new OnlineBuslogicManager());
                    if (fm.GetNextStep(out feedList, feedItem))
                    {
                        Manager.UpdateStationList(feedList, feedItem.Title, _tmpPlsFilePath, asyncOp);
                    }
                }
                else if (feedItem.Category == FeedItemCategory.Station.ToString())
                {
                    PLSHelper helper = new PLSHelper();
                    // A null or empty playlist string leaves the stored station unchanged.
                    string str = helper.GetPlsStringFromPlaylist(feedItem.Link, _tmpPlsFilePath);
                    if (!string.IsNullOrEmpty(str))
                    {
                        feedItem.Pls = str;
                        Manager.UpdateStation(feedItem);
                    }
                }
            }
            // For example, stations titled C, A, B come back as A, B, C, while the list handed to
            // the manager keeps its original order.
            return new List<FeedItem>(feedList.OrderBy(a => a.Title));
        }

        #region Event Handlers

        /// <summary>
        /// Relays player status text to OnPlayerStatusTextChanged when anyone is subscribed.
        /// </summary>
        private void _player_OnStatusTextChanged(string status)
        {
            if (OnPlayerStatusTextChanged != null)
                OnPlayerStatusTextChanged(status);
        }

        private void _player_OnMediaChanged()
        {
            if (OnMediaChanged != null)
                OnMediaChanged();
        }
        #endregion

        #region Events and Delegates
        /// <summary>
        /// Each completion event is raised in the context captured when the matching Async method
        /// was called.
        /// </summary>
        public event GetStepCompletedEventHandler GetBaseStepCompleted;
        public event GetStepCompletedEventHandler GetNextStepCompleted;
        public event GetStepCompletedEventHandler GetPrevStepCompleted;
        public event UpdateCompletedEventHandler UpdateCompleted;
        public event UpdateProgressChangedEventHandler UpdateProgressChanged;
        public event PlayerStatusChangedEventHandler OnPlayerStatusTextChanged;
        public event MethodInvoker OnMediaChanged;

        /// <summary>
        /// Shared worker signature, so the base, next and previous workers all start with the same
        /// BeginInvoke argument shape.
        /// </summary>
        private delegate void WorkerEventHandler(Uri baseUrl, string genre, FeedItemCategory currentState, AsyncOperation asyncOp);
        private delegate void UpdateWorkerEventHandler(FeedItem feedItem, AsyncOperation asyncOp);

        /// <summary>
        /// Callbacks handed to AsyncOperation.Post and PostOperationCompleted. They run in the
        /// captured context and raise the public events.
        /// </summary>
        private SendOrPostCallback onBaseStepCompletedDelegate;
        private SendOrPostCallback onNextStepCompletedDelegate;
        private SendOrPostCallback onPrevStepCompletedDelegate;
        private SendOrPostCallback onUpdateCompletedDelegate;
        private SendOrPostCallback onUpdateProgressDelegate;

        #endregion

        #region Private Async stuff

        protected void OnUpdateProgressChanged(UpdateProgressEventArgs e)
        {
            if (UpdateProgressChanged != null)
            {
                UpdateProgressChanged(this, e);
            }
        }

        /// <summary>
        /// The manager calls this from the worker thread. It posts the message and progress to the
        /// context captured by asyncOp, where UpdateProgressHandler raises UpdateProgressChanged,
        /// so the manager must pass back the same AsyncOperation it was given.
        /// </summary>
        private void UpdateProgressMethod(string message, int progress, AsyncOperation asyncOp)
        {
            UpdateProgressEventArgs e = new UpdateProgressEventArgs(message, progress);
            asyncOp.Post(onUpdateProgressDelegate, e);
        }

        protected void OnUpdateCompleted(UpdateCompletedEventArgs e)
        {
            if (UpdateCompleted != null)
            {
                UpdateCompleted(this, e);
            }
        }

        /// <summary>
        /// Removes the task's entry from the lifetime table, then PostOperationCompleted delivers
        /// the args and ends the AsyncOperation, after which no more posts can be made on it.
        /// </summary>
        private void UpdateCompletionMethod(List<FeedItem> result, Exception exception, bool canceled, AsyncOperation asyncOp)
        {
            if (!canceled)
            {
                lock (_userStateToLifetime.SyncRoot)
                {
                    _userStateToLifetime.Remove(asyncOp.UserSuppliedState);
                }
            }
            UpdateCompletedEventArgs e =
                new UpdateCompletedEventArgs(result,
                exception, canceled, asyncOp.UserSuppliedState);
            asyncOp.PostOperationCompleted(onUpdateCompletedDelegate, e);
        }

        protected void OnBaseCompleted(GetStepCompletedEventArgs e)
        {
            if (GetBaseStepCompleted != null)
            {
                GetBaseStepCompleted(this, e);
            }
        }

        protected void OnNextCompleted(GetStepCompletedEventArgs e)
        {
            if (GetNextStepCompleted != null)
            {
                GetNextStepCompleted(this, e);
            }
        }

        protected void OnPrevCompleted(GetStepCompletedEventArgs e)
        {
            if (GetPrevStepCompleted != null)
            {
                GetPrevStepCompleted(this, e);
            }
        }

        /// <summary>
        /// Same pattern as UpdateCompletionMethod, bundling the list, the state reached and the
        /// genre details for GetBaseStepCompleted.
        /// </summary>
        private void BaseCompletionMethod(List<FeedItem> result,
            FeedItemCategory state, string currentGenreUrl, string genre, Exception exception, bool canceled, AsyncOperation asyncOp)
        {
            if (!canceled)
            {
                lock (_userStateToLifetime.SyncRoot)
                {
                    _userStateToLifetime.Remove(asyncOp.UserSuppliedState);
                }
            }
            GetStepCompletedEventArgs e =
                new GetStepCompletedEventArgs(result, state,
                currentGenreUrl, genre, exception, canceled, asyncOp.UserSuppliedState);
            asyncOp.PostOperationCompleted(onBaseStepCompletedDelegate, e);
        }

        private void NextCompletionMethod(List<FeedItem> result,
            FeedItemCategory state, string currentGenreUrl, string genre, Exception exception, bool canceled, AsyncOperation asyncOp)
        {
            if (!canceled)
            {
                lock (_userStateToLifetime.SyncRoot)
                {
                    _userStateToLifetime.Remove(asyncOp.UserSuppliedState);
                }
            }
            GetStepCompletedEventArgs e =
                new GetStepCompletedEventArgs(result, state,
                currentGenreUrl, genre, exception, canceled, asyncOp.UserSuppliedState);
            asyncOp.PostOperationCompleted(onNextStepCompletedDelegate, e);
        }

        private void PrevCompletionMethod(List<FeedItem> result,
            FeedItemCategory state, string currentGenreUrl, string genre, Exception exception, bool canceled, AsyncOperation asyncOp)
        {
            if (!canceled)
            {
                lock (_userStateToLifetime.SyncRoot)
                {
                    _userStateToLifetime.Remove(asyncOp.UserSuppliedState);
                }
            }
            GetStepCompletedEventArgs e =
                new GetStepCompletedEventArgs(result, state,
                currentGenreUrl, genre, exception, canceled, asyncOp.UserSuppliedState);
            asyncOp.PostOperationCompleted(onPrevStepCompletedDelegate, e);
        }

        /// <summary>
        /// Runs on a worker thread. From Station it fetches the station's URLs through a temporary
        /// FeedItem holding only the link, and advances to Url. From Genre it fetches the stations,
        /// advances to Station and records the genre URL. If the fetch returns nothing, the state
        /// stays as given and the list is empty; for example, a Genre with no stations reports
        /// Genre and an empty list. Exceptions are caught and passed in the completion args instead
        /// of being thrown.
        /// </summary>
        private void GetNextStepWorker(Uri baseUrl, string genre, FeedItemCategory currentState, AsyncOperation asyncOp)
        {
            Exception e = null;
            List<FeedItem> actualList = new List<FeedItem>();
            FeedItemCategory actualState = currentState;
            string actualCurrentGenreUrl = string.Empty;
            try
            {
                if (baseUrl != null)
                {
                    if (currentState == FeedItemCategory.Station)
                    {
                        FeedItem fItem = new FeedItem();
                        fItem.Link = baseUrl.AbsoluteUri;
                        List<FeedItem> list = Manager.GetStationUrls(fItem, _tmpPlsFilePath);
                        if (list != null && list.Count > 0)
                        {
                            actualList = list;
                            actualState = FeedItemCategory.Url;
                        }
                    }
                    else if (currentState == FeedItemCategory.Genre)
                    {
                        List<FeedItem> list = Manager.GetStationList(genre, baseUrl.AbsoluteUri);
                        if (list != null && list.Count > 0)
                        {
                            actualList = list;
                            actualState = FeedItemCategory.Station;
                            actualCurrentGenreUrl = baseUrl.AbsoluteUri;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                e = ex;
            }

            NextCompletionMethod(actualList,
                actualState, actualCurrentGenreUrl, genre, e, false, asyncOp);
        }

        /// <summary>
        /// From Url it reloads the stations of the genre and reports Station. From Station it
        /// reloads the genre list via GetBaseStep, which uses ShoutCastBaseUrl rather than baseUrl,
        /// and reports Genre. Empty results leave the state as given, and the genre URL in the args
        /// is always empty here.
        /// </summary>
        private void GetPrevStepWorker(Uri baseUrl, string genre, FeedItemCategory currentState, AsyncOperation asyncOp)
        {
            Exception e = null;
            List<FeedItem> actualList = new List<FeedItem>();
            FeedItemCategory actualState = currentState;
            string actualCurrentGenreUrl = string.Empty;
            try
            {
                if (baseUrl != null)
                {
                    if (currentState == FeedItemCategory.Url)
                    {
                        List<FeedItem> list = Manager.GetStationList(genre, baseUrl.AbsoluteUri);
                        if (list != null && list.Count > 0)
                        {
                            actualList = list;
                            actualState = FeedItemCategory.Station;
                        }
                    }
                    else if (currentState == FeedItemCategory.Station)
                    {
                        actualList = GetBaseStep();
                        if (actualList != null && actualList.Count > 0)
                            actualState = FeedItemCategory.Genre;
                    }
                }
            }
            catch (Exception ex)
            {
                e = ex;
            }

            PrevCompletionMethod(actualList, actualState, actualCurrentGenreUrl, genre, e, false, asyncOp);
        }

        /// <summary>
        /// Any exception from Update, including one from the online fetch or from storage, is
        /// delivered in the UpdateCompleted args together with an empty list.
        /// </summary>
        private void UpdateWorker(FeedItem selectedFeedItem, AsyncOperation asyncOp)
        {
            Exception e = null;
            List<FeedItem> actualList = new List<FeedItem>();
            try
            {
                actualList = Update(selectedFeedItem, asyncOp);
            }
            catch (Exception ex)
            {
                e = ex;
            }
            UpdateCompletionMethod(actualList, e, false, asyncOp);
        }

        /// <summary>
        /// A null list from the manager is turned into an exception so subscribers see an error. In
        /// that case the args carry a null list, the state Genre and that exception.
        /// </summary>
        private void GetBaseStepWorker(Uri baseUrl, string genre, FeedItemCategory currentState, AsyncOperation asyncOp)
        {
            Exception e = null;
            List<FeedItem> actualList = new List<FeedItem>();
            FeedItemCategory actualState = currentState;
            try
            {
                if (baseUrl != null)
                {
                    actualList = Manager.GetGenreList(baseUrl.AbsoluteUri);
                    actualState = FeedItemCategory.Genre;
                    if (actualList == null)
                        throw new Exception("Rss parser returned null");
                }
            }
            catch (Exception ex)
            {
                e = ex;
            }

            BaseCompletionMethod(actualList, actualState, string.Empty, genre, e, false, asyncOp);
        }

        /// <summary>
        /// Runs in the captured context and turns the posted object back into progress args before
        /// raising the event.
        /// </summary>
        private void UpdateProgressHandler(object operationState)
        {
            UpdateProgressEventArgs e =
                operationState as UpdateProgressEventArgs;
            OnUpdateProgressChanged(e);
        }

        private void UpdateCompletedHandler(object operationState)
        {
            UpdateCompletedEventArgs e =
                operationState as UpdateCompletedEventArgs;
            OnUpdateCompleted(e);
        }

        /// <summary>
        /// When the args carry a genre URL, a new _currentGenreItem is built from it and the genre
        /// name before subscribers run, so a handler calling GetCurrentGenreItem already sees it.
        /// GetBaseStepWorker passes an empty string, so base-step results skip this branch.
        /// </summary>
        private void BaseStepCompleted(object operationState)
        {
            GetStepCompletedEventArgs e =
                operationState as GetStepCompletedEventArgs;
            if(!string.IsNullOrEmpty(e.CurrentGenreUrl))
            {
                _currentGenreItem = new FeedItem();
                _currentGenreItem.Link = e.CurrentGenreUrl;
                _currentGenreItem.Title = e.Genre;
            }
            OnBaseCompleted(e);
        }

        private void NextStepCompleted(object operationState)
        {
            GetStepCompletedEventArgs e =
                operationState as GetStepCompletedEventArgs;
            OnNextCompleted(e);
        }

        private void PrevStepCompleted(object operationState)
        {
            GetStepCompletedEventArgs e =
                operationState as GetStepCompletedEventArgs;
            OnPrevCompleted(e);
        }

        #endregion

        /// <summary>
        /// Maps each task Guid to its AsyncOperation while the task runs. The Async methods add
        /// entries and the completion methods remove them.
        /// </summary>
        private HybridDictionary _userStateToLifetime = new HybridDictionary();
    }

}
